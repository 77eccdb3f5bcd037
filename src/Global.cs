/*
 * Flashes an embedded controller's SPI ROM from user mode, using raw port and PCI configuration
 * access through one shared Ols instance that DrvInit must create before any other method runs.
 * Two handshaked channels, one at the KB ports and one at the PM1 ports, are polled on their
 * input-buffer-full and output-buffer-full status bits before each byte goes in or out. The PM1
 * channel carries follow-mode SPI traffic, where each SPI opcode or byte is preceded by its own
 * PM1 command byte. A second path reaches the flash through host indirect address and data ports,
 * or through EC RAM registers that are written by a two-level index/data scheme over the
 * configuration ports. Super I/O writes map the PM1 ports before flashing and restore them
 * afterwards.
 */
using System;
using OpenLibSys;

namespace IxriVex
{
    class RWIo
    {
        /// <summary>
        /// For both channels the status and command registers share one port number: a read returns
        /// status and a write sends a command. Bit 0x01 means a byte waits for the host and bit
        /// 0x02 means the controller has not yet taken the last byte written.
        /// </summary>
        const byte KB_STATUS_port = 0x64;
        const byte KB_CMD_port = 0x64;
        const byte KB_DATA_port = 0x60;
        const byte KB_OBF = 0x01;
        const byte KB_IBF = 0x02;

        /// <summary>
        /// Enable_EC_Flash places a logical device's two bases at 0x0202 and 0x0206, which are
        /// these data and command/status ports.
        /// </summary>
        const ushort PM1_STATUS_port = 0x0206;
        const ushort PM1_CMD_port = 0x0206;
        const ushort PM1_DATA_port = 0x0202;
        const byte PM1_OBF = 0x01;
        const byte PM1_IBF = 0x02;

        /// <summary>
        /// Five consecutive EC RAM addresses, 0x103B to 0x103F, reached only through
        /// Embedded_Controller_Set_Ram_Byte and Embedded_Controller_Get_Ram_Byte. WriteSMIMAR3100EC
        /// fills them from AR3 down to AR0 and then DR.
        /// </summary>
        const uint ECINDAR0 = 0x103B;
        const uint ECINDAR1 = 0x103C;
        const uint ECINDAR2 = 0x103D;
        const uint ECINDAR3 = 0x103E;
        const uint ECINDDR = 0x103F;
        const byte extspi = 0x0f;
        /// <summary>
        /// Host indirect registers sit at consecutive ports 0x0200 to 0x0204, and
        /// Host_Indirect_Port names the same port as AR0.
        /// </summary>
        const ushort Host_Indirect_Port = 0x0200;
        const ushort Host_Indirect_AR0 = 0x0200;
        const ushort Host_Indirect_AR1 = 0x0201;
        const ushort Host_Indirect_AR2 = 0x0202;
        const ushort Host_Indirect_AR3 = 0x0203;
        const ushort Host_Indirect_DR = 0x0204;
        /// <summary>
        /// Mutable, unlike the other ports: EC_EnterKey replaces them, and LPC_Write_Byte and
        /// LPC_Read_Byte use whatever they currently hold, while write_sio always uses 0x2E and
        /// 0x2F.
        /// </summary>
        public static ushort CFG_PORT_Address = 0x002E;
        public static ushort CFG_PORT_Data = 0x002F;
        public class Global
        {
            /// <summary>
            /// Null until DrvInit runs, so every port helper below depends on DrvInit having been
            /// called first.
            /// </summary>
            public static Ols ols;
        }
        /// <summary>
        /// Each failure status listed below ends the process with exit code 0 and prints no
        /// message. A value not listed in either switch falls through, and execution continues.
        /// </summary>
        public static void DrvInit()
        {
            Global.ols = new Ols();

            switch (Global.ols.GetStatus())
            {
                case (uint)Ols.Status.NO_ERROR:
                    break;

                case (uint)Ols.Status.DLL_NOT_FOUND:
                    Environment.Exit(0);
                    break;

                case (uint)Ols.Status.DLL_INCORRECT_VERSION:
                    Environment.Exit(0);
                    break;

                case (uint)Ols.Status.DLL_INITIALIZE_ERROR:
                    Environment.Exit(0);
                    break;
            }

            // Second gate: the library may have loaded but still report the driver state, and the
            // same exit-on-failure rule applies.
            switch (Global.ols.GetDllStatus())
            {
                case (uint)Ols.OlsDllStatus.OLS_DLL_NO_ERROR:
                    break;

                case (uint)Ols.OlsDllStatus.OLS_DLL_DRIVER_NOT_LOADED:
                    Environment.Exit(0);
                    break;

                case (uint)Ols.OlsDllStatus.OLS_DLL_UNSUPPORTED_PLATFORM:
                    Environment.Exit(0);
                    break;

                case (uint)Ols.OlsDllStatus.OLS_DLL_DRIVER_NOT_FOUND:
                    Environment.Exit(0);
                    break;
                case (uint)Ols.OlsDllStatus.OLS_DLL_DRIVER_UNLOADED:
                    Environment.Exit(0);
                    break;
                case (uint)Ols.OlsDllStatus.OLS_DLL_DRIVER_NOT_LOADED_ON_NETWORK:
                    Environment.Exit(0);
                    break;
                case (uint)Ols.OlsDllStatus.OLS_DLL_UNKNOWN_ERROR:
                     Environment.Exit(0);
                     break;
            }

            String temp = "";
            byte major = 0, minor = 0, revision = 0, release = 0;

            temp = temp + "[DLL Version]\r\n";
            // GetDllVersion and GetDriverVersion overwrite the same four bytes, so each version
            // line is appended before the next call replaces them.
            Global.ols.GetDllVersion(ref major, ref minor, ref revision, ref release);
            temp = temp + major + "." + minor + "." + revision + "." + release + "\r\n";

            temp = temp + "[Device Driver Version]\r\n";
            Global.ols.GetDriverVersion(ref major, ref minor, ref revision, ref release);
            temp = temp + major + "." + minor + "." + revision + "." + release + "\r\n";

            temp = temp + "[Device Driver Type]\r\n";
            switch (Global.ols.GetDriverType())
            {
                case (uint)Ols.OlsDriverType.OLS_DRIVER_TYPE_WIN_9X:
                    temp = temp + "OLS_DRIVER_TYPE_WIN_9X\r\n";
                    break;

                case (uint)Ols.OlsDriverType.OLS_DRIVER_TYPE_WIN_NT:
                    temp = temp + "OLS_DRIVER_TYPE_WIN_NT\r\n";
                    break;

                case (uint)Ols.OlsDriverType.OLS_DRIVER_TYPE_WIN_NT_X64:
                    temp = temp + "OLS_DRIVER_TYPE_WIN_NT_X64\r\n";
                    break;

                case (uint)Ols.OlsDriverType.OLS_DRIVER_TYPE_WIN_NT_IA64:
                    temp = temp + "OLS_DRIVER_TYPE_WIN_NT_IA64\r\n";
                    break;

                default:
                    temp = temp + "OLS_DRIVER_TYPE_UNKNOWN\r\n";
                    break;
            }
        }

          /// <summary>
          /// Spins until the output-full bit is set, with no bound, so it returns only once the
          /// controller has a byte ready.
          /// </summary>
          public static void wait_KB_OBF()
        {
            byte status;

            do
            {
                status = Global.ols.ReadIoPortByte(KB_STATUS_port);
                status = (byte)(KB_OBF & status);
            }
            while (status == 0);
        }

          /// <summary>
          /// Drains the channel: each pass that finds the output-full bit set reads and discards
          /// the data byte. This keeps a stale byte from being taken as the reply to the next
          /// command.
          /// </summary>
          public static void wait_KB_OBE()
        {
            byte status;

            do
            {
                status = Global.ols.ReadIoPortByte(KB_STATUS_port);
                status = (byte)(KB_OBF & status);
                if (status != 0)
                {
                    Global.ols.ReadIoPortByte(KB_DATA_port);
                }
            }
            while (status != 0);
        }

          /// <summary>
          /// Spins while the input-full bit is set, so it returns only after the controller has
          /// taken the last byte written.
          /// </summary>
          public static void wait_KB_IBE()
        {
            byte status;

            do
            {
                status = Global.ols.ReadIoPortByte(KB_STATUS_port);
                status = (byte)(KB_IBF & status);
            }
            while (status != 0);
        }

          /// <summary>
          /// The order is drain, wait for input empty, write, then wait again, so the next caller
          /// finds the byte already consumed. Draining happens only before the write, so a reply
          /// arriving afterwards stays for Read_KB_data.
          /// </summary>
          public static void send_KB_cmd(byte KBCmd)
        {
            wait_KB_OBE();
            wait_KB_IBE();
           


            Global.ols.WriteIoPortByte(KB_CMD_port, KBCmd);
            wait_KB_IBE();

        }

          /// <summary>
          /// Same handshake as send_KB_cmd, but the byte goes to the data port.
          /// </summary>
          public static void send_KB_data(byte KBData)
        {
            wait_KB_OBE();
            wait_KB_IBE();
           

            Global.ols.WriteIoPortByte(KB_DATA_port, KBData);
            wait_KB_IBE();

        }

          /// <summary>
          /// Blocks until a byte is present and then returns it, so a caller must not expect a
          /// reply that an earlier wait_KB_OBE already discarded.
          /// </summary>
          public static byte Read_KB_data()
        {
            wait_KB_OBF();

            return Global.ols.ReadIoPortByte(KB_DATA_port);
        }

          /// <summary>
          /// The PM1 helpers follow the KB ones bit for bit but use ports 0x0206 and 0x0202.
          /// </summary>
          public static void wait_PM1_OBF()
        {
            byte status;

            do
            {
                status = Global.ols.ReadIoPortByte(PM1_STATUS_port);
                status = (byte)(PM1_OBF & status);
            }
            while (status == 0);
        }

          /// <summary>
          /// Discards any pending PM1 output byte, the way wait_KB_OBE does for the KB channel.
          /// </summary>
          public static void wait_PM1_OBE()
        {
            byte status;

            do
            {
                status = Global.ols.ReadIoPortByte(PM1_STATUS_port);
                status = (byte)(PM1_OBF & status);
                if (status != 0)
                {
                    Global.ols.ReadIoPortByte(PM1_DATA_port);
                }
            }
            while (status != 0);
        }

          public static void wait_PM1_IBE()
        {
            byte status;

            do
            {
                status = Global.ols.ReadIoPortByte(PM1_STATUS_port);
                status = (byte)(PM1_IBF & status);
            }
            while (status != 0);
        }
          /// <summary>
          /// Used for every follow-mode step, including SPI opcodes and payload bytes, which also
          /// travel on the command port after a prefix command.
          /// </summary>
          public static void send_PM1_cmd(byte PM1Cmd)
        {
            wait_PM1_OBE();
            wait_PM1_IBE();

            Global.ols.WriteIoPortByte(PM1_CMD_port, PM1Cmd);
            wait_PM1_IBE();

        }
          public static void send_PM1_data(byte PM1Data)
        {
            wait_PM1_OBE();
            wait_PM1_IBE();

            Global.ols.WriteIoPortByte(PM1_DATA_port, PM1Data);
            wait_PM1_IBE();

        }

          /// <summary>
          /// Blocks on the output-full bit, and so has no limit if the EC never answers.
          /// </summary>
          public static byte Read_PM1_data()
        {
            wait_PM1_OBF();

            return Global.ols.ReadIoPortByte(PM1_DATA_port);
        }

          /// <summary>
          /// Both write only AR1 before DR, so they depend on AR3, AR2 and AR0 still holding what
          /// an earlier WriteSMIMAR3100 left there.
          /// </summary>
          public static void toggle_SI(byte data)
        {
            Global.ols.WriteIoPortByte(Host_Indirect_AR1, 0xFD);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, data);
        }
          public static void CSE_high()
        {
            Global.ols.WriteIoPortByte(Host_Indirect_AR1, 0xfE); 
            Global.ols.WriteIoPortByte(Host_Indirect_DR, 0x00); 
             
        
        }

          /// <summary>
          /// Sends PM1 command 0xDC and then reads data bytes until one equals 0x33. Each read
          /// blocks on the output-full bit, other values are discarded, and there is no attempt
          /// limit.
          /// </summary>
          public static void EC_Write_Enable()
        {
            send_PM1_cmd(0xDC);


            while (Read_PM1_data() != 0x33) ;


        }

          /// <summary>
          /// Program calls this before each vSendSPICommand in its erase, program, read and status
          /// sequences.
          /// </summary>
          public static void vEnterFollowMode()
        {
            send_PM1_cmd(0x01);       //send CMD to EC to Enter Fallow Mode
            
        }
          public static void vExitFollowMode()
        {
            send_PM1_cmd(0x05);        //EC 模式恢復
            
        }
          /// <summary>
          /// Two command-port bytes: the prefix 0x02, then the SPI opcode itself.
          /// </summary>
          public static void vSendSPICommand(byte cmd)
        {
            send_PM1_cmd(0x02);      
            send_PM1_cmd(cmd);        
          
        }

         /// <summary>
         /// For example, address byte 0x01 goes out as command 0x03 followed by command 0x01.
         /// Program streams each address and data byte through this call.
         /// </summary>
         public static void vSendSPIByte(byte index)
        {
            send_PM1_cmd(0x03);
            send_PM1_cmd(index);

        }
         /// <summary>
         /// Prefix 0x04 requests one byte, which is then read from the data port. Each call yields
         /// a single byte, so callers loop to read status repeatedly or to stream data.
         /// </summary>
         public static byte BReadByteFromSPI()
        {
            send_PM1_cmd(0x04);         
            return Read_PM1_data();

        }
        /// <summary>
        /// Index/data pair on consecutive ports: ioindex 0x360 with adr 5 writes 5 to 0x360 and
        /// reads 0x361.
        /// </summary>
        public static byte IoIndexRead(ushort ioindex, byte adr)
        {
            Global.ols.WriteIoPortByte(ioindex, adr);
            return Global.ols.ReadIoPortByte((ushort)(ioindex + 1));
        }
        public static void IoIndexWrite(ushort ioindex, byte adr, byte data)
        {    
            Global.ols.WriteIoPortByte(ioindex, adr);
            Global.ols.WriteIoPortByte((ushort)(ioindex + 1), data);
        }
        /// <summary>
        /// Writes the four address registers from high to low and then the data register. Only AR1
        /// varies across callers, taking 0xFE or 0xFD.
        /// </summary>
        public static void WriteSMIMAR3100(byte AR1, byte DR)
        {

            
            Global.ols.WriteIoPortByte(Host_Indirect_AR3, 0xFF);            //project value
            Global.ols.WriteIoPortByte(Host_Indirect_AR2, 0xFF);            //project value
            Global.ols.WriteIoPortByte(Host_Indirect_AR1, AR1);
            Global.ols.WriteIoPortByte(Host_Indirect_AR0, 0xFF);            //project value
            Global.ols.WriteIoPortByte(Host_Indirect_DR, DR);
        }

        /// <summary>
        /// Same layout as WriteSMIMAR3100, but through EC RAM, so each register costs six
        /// configuration-port writes. AR3 takes extspi instead of 0xFF.
        /// </summary>
        public static void WriteSMIMAR3100EC(byte AR1, byte DR)
        {

            Embedded_Controller_Set_Ram_Byte(ECINDAR3, extspi);             //project value
            Embedded_Controller_Set_Ram_Byte(ECINDAR2, 0xFF);            //project value
            Embedded_Controller_Set_Ram_Byte(ECINDAR1, AR1);
            Embedded_Controller_Set_Ram_Byte(ECINDAR0, 0xFF);            //project value
            Embedded_Controller_Set_Ram_Byte(ECINDDR, DR);
        }
        /// <summary>
        /// Clears only AR3 and AR2, leaving AR1, AR0 and DR as last written.
        /// </summary>
        public static void WriteSMIMAR3100EC_EXIT()
        {
            Embedded_Controller_Set_Ram_Byte(ECINDAR3, 0x00);             //project value
            Embedded_Controller_Set_Ram_Byte(ECINDAR2, 0x00);            //project value
        }

        /// <summary>
        /// Each step sends AR1=0xFE with DR=0x00 and then AR1=0xFD with a byte. Once AR1 is 0xFD,
        /// further bytes go straight to DR, which is how the three address bytes follow 0xD7
        /// without re-sending the address registers.
        /// </summary>
        public static void Erase_Eflash_1K(byte FA2, byte FA1, byte FA0)
        {
            byte status;

            WriteSMIMAR3100(0xfe, 0x00);     //project value        
            WriteSMIMAR3100(0xfd, 0x06);

            WriteSMIMAR3100(0xfe, 0x00);     //project value          
            WriteSMIMAR3100(0xfd, 0xd7);      //project value

            // The address goes out from high byte to low byte: FA2=0x01, FA1=0x04, FA0=0x00 gives
            // 0x010400.
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA2);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA1);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA0);

            WriteSMIMAR3100(0xfe, 0x00);     //project value
            WriteSMIMAR3100(0xfd, 0x05);

            // After 0x05 is sent, each DR read returns a status byte, and the loop repeats while
            // bit 0 is set. The final 0xFE write follows only after that bit clears.
            do
            {
                status = Global.ols.ReadIoPortByte(Host_Indirect_DR);
                status = (byte)(0x01 & status);
            }
            while (status != 0);

            WriteSMIMAR3100(0xfe, 0x00);    //project value

        }
        /// <summary>
        /// Uses the same framing as the host indirect methods, but over EC RAM. Each ID byte is
        /// fetched by writing 0x00 to ECINDDR and then reading ECINDDR back, and the three results
        /// go out through the ref parameters.
        /// </summary>
        public static void Read_spi_id(ref byte val1, ref byte val2, ref byte val3)
        {


            WriteSMIMAR3100EC(0xfe, 0x00);          //project value
            WriteSMIMAR3100EC(0xfd, 0x9f);           //project value            

            Embedded_Controller_Set_Ram_Byte(ECINDDR, 0x00);
            val1 = Embedded_Controller_Get_Ram_Byte(ECINDDR);

            Embedded_Controller_Set_Ram_Byte(ECINDDR, 0x00);
            val2 = Embedded_Controller_Get_Ram_Byte(ECINDDR);

            Embedded_Controller_Set_Ram_Byte(ECINDDR, 0x00);
            val3 = Embedded_Controller_Get_Ram_Byte(ECINDDR);

            WriteSMIMAR3100EC(0xfe, 0x00);                //project value


            // Clears the AR3 and AR2 values that WriteSMIMAR3100EC set.
            WriteSMIMAR3100EC_EXIT();

        }

        /// <summary>
        /// Sends opcode 0x0B, three address bytes and one trailing 0x00 through DR, then returns
        /// the next DR read as the flash byte.
        /// </summary>
        public static byte Read_Eflash_1Byte(byte FA2, byte FA1, byte FA0)
        {
            WriteSMIMAR3100(0xfe, 0x00);            //project value
            WriteSMIMAR3100(0xfd, 0x0b);

            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA2);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA1);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA0);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, 0x00);          //project value

            return Global.ols.ReadIoPortByte(Host_Indirect_DR);
        }
        /// <summary>
        /// Same read as Read_Eflash_1Byte, carried over PM1 follow mode instead: opcode 0x0B, three
        /// address bytes, one zero byte, then a single fetched byte.
        /// </summary>
        public static byte Read_Eflash_1Byte_IFU(byte FA2, byte FA1, byte FA0)
        {
            vEnterFollowMode();
            vSendSPICommand(0x0b);
            vSendSPIByte(FA2);
            vSendSPIByte(FA1);
            vSendSPIByte(FA0);
            vSendSPIByte(0);

            return BReadByteFromSPI();
        }
        /// <summary>
        /// Follows Erase_Eflash_1K step for step, except that opcode 0x02 replaces 0xD7 and the
        /// data byte Da follows the three address bytes.
        /// </summary>
        public static void Write_Eflash_1Byte(byte FA2, byte FA1, byte FA0, byte Da)
        {


            byte status;
            WriteSMIMAR3100(0xfe, 0x00);       //project value
            WriteSMIMAR3100(0xfd, 0x06);       //project value

            WriteSMIMAR3100(0xfe, 0x00);      //project value
            WriteSMIMAR3100(0xfd, 0x02);       //project value

            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA2);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA1);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, FA0);
            Global.ols.WriteIoPortByte(Host_Indirect_DR, Da);


            WriteSMIMAR3100(0xfe, 0x00);       //project value
            WriteSMIMAR3100(0xfd, 0x05);       //project value

            do
            {
                status = Global.ols.ReadIoPortByte(Host_Indirect_DR);
                status = (byte)(0x01 & status);
            }
            while (status != 0);

            WriteSMIMAR3100(0xfe, 0x00);       //project value

        }
        /// <summary>
        /// Program sends this after vExitFollowMode whenever it finishes a flash session.
        /// </summary>
        public static void EC_Exit_Idle()
        {
            send_PM1_cmd(0xFC);

        }

        /// <summary>
        /// Read-modify-write of the master interrupt mask at 0x21: setting bit 1 masks IRQ1 and
        /// leaves the other mask bits unchanged.
        /// </summary>
        public static void DisableIrq1()
        {
            byte regimr = Global.ols.ReadIoPortByte(0x21);
            regimr = (byte)(regimr | 0x02);
            Global.ols.WriteIoPortByte(0x21, regimr);
        }

        /// <summary>
        /// Bit 4 of the slave mask at 0xA1 is IRQ 8+4, so only IRQ12 becomes masked.
        /// </summary>
        public static void DisableIrq12()
        {
            byte regimr = Global.ols.ReadIoPortByte(0xA1);
            regimr = (byte)(regimr | 0x10);
            Global.ols.WriteIoPortByte(0xA1, regimr);
        }


        /// <summary>
        /// Always uses ports 0x2E and 0x2F, whatever CFG_PORT_Address and CFG_PORT_Data hold.
        /// </summary>
        public static void write_sio(byte adr, byte dat)
        {

            Global.ols.WriteIoPortByte(0x2E, adr);
            Global.ols.WriteIoPortByte(0x2F, dat);
        }

         /// <summary>
         /// First writes the word 0x3F0F at offset 0x82 of PCI bus 0, device 31, function 0, then
         /// programs Super I/O logical devices. Register 0x07 selects the device, 0x60/0x61 and
         /// 0x62/0x63 hold base-address high/low pairs, and 0x30 activates the device. It always
         /// returns 1.
         /// </summary>
         public static byte Enable_EC_Flash()      //project value
        {
            uint dwcardIOAddr;
            dwcardIOAddr = Global.ols.PciBusDevFunc(0, 31, 0);  //project value
            Global.ols.WritePciConfigWord(dwcardIOAddr, 0x82, 0x3F0F); //project value

            write_sio(0x07, 0x0F);
            write_sio(0x60, 0x00);
            write_sio(0x61, 0x00);
            write_sio(0x30, 0x01);
            write_sio(0x23, 0x01); //delay break

            // Device 0x11 is deactivated, given bases 0x0202 and 0x0206, which match PM1_DATA_port
            // and PM1_STATUS_port, and then reactivated.
            write_sio(0x07, 0x11);
            write_sio(0x30, 0x00);
            write_sio(0x60, 0x02);
            write_sio(0x61, 0x02);
            write_sio(0x62, 0x02);
            write_sio(0x63, 0x06);
            write_sio(0x30, 0x01);

            return 1;


        }
         /// <summary>
         /// Moves device 0x11 back to bases 0x0062 and 0x0066, deactivating it before the change
         /// and reactivating it after. Device 0x0F and the PCI word keep the values Enable_EC_Flash
         /// set.
         /// </summary>
         public static void Disable_EC_Flash()
        {
            write_sio(0x07, 0x11);
            write_sio(0x30, 0x00);
            write_sio(0x60, 0x00);
            write_sio(0x61, 0x62);
            write_sio(0x62, 0x00);
            write_sio(0x63, 0x66);
            write_sio(0x30, 0x01);
        }

         /// <summary>
         /// Only stores the two port numbers and performs no I/O. It affects every later LPC_* call
         /// and, through those, the Embedded_Controller_* methods.
         /// </summary>
         public static void EC_EnterKey(ushort addr, ushort data)
        {
            CFG_PORT_Address = addr;
            CFG_PORT_Data = data;
        }
         public static void LPC_Write_Byte(byte index, byte data)
        {

            Global.ols.WriteIoPortByte(CFG_PORT_Address, index);
            Global.ols.WriteIoPortByte(CFG_PORT_Data, data);
        }
         public static byte LPC_Read_Byte(byte index)
        {


            Global.ols.WriteIoPortByte(CFG_PORT_Address, index);
            return Global.ols.ReadIoPortByte(CFG_PORT_Data);

        }
         /// <summary>
         /// Splits a 16-bit address and passes each half through second-level registers. For
         /// 0x103F, register 0x11 gets 0x10 and register 0x10 gets 0x3F, and the byte is then read
         /// from register 0x12. Bits above 15 are dropped.
         /// </summary>
         public static byte Embedded_Controller_Get_Ram_Byte(uint addr)
        {
            byte MAB15_8, MAB7_0;


            MAB15_8 = (byte)(((addr & 0xFF00) >> 8) & 0xFF);
            MAB7_0 = (byte)((addr & 0xFF));

            LPC_Write_Byte(0x2E, 0x11);
            LPC_Write_Byte(0x2F, MAB15_8);

            LPC_Write_Byte(0x2E, 0x10);
            LPC_Write_Byte(0x2F, MAB7_0);

            LPC_Write_Byte(0x2E, 0x12);

            return LPC_Read_Byte(0x2F);

        }
        /// <summary>
        /// Selects the address the same way as Embedded_Controller_Get_Ram_Byte, then writes data
        /// into register 0x12 instead of reading it.
        /// </summary>
        public static void Embedded_Controller_Set_Ram_Byte( uint addr, byte data)
        {
            byte MAB15_8,MAB7_0;

            
            MAB15_8 = (byte)(((addr & 0xFF00) >> 8) & 0xFF);
            MAB7_0 = (byte)((addr & 0xFF));

            LPC_Write_Byte(0x2E, 0x11);
            LPC_Write_Byte(0x2F, MAB15_8);

            LPC_Write_Byte(0x2E, 0x10);
            LPC_Write_Byte(0x2F, MAB7_0);

            LPC_Write_Byte(0x2E, 0x12);
            LPC_Write_Byte(0x2F, data);

        }


    }




}
