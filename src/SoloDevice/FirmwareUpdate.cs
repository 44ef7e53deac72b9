/*
 * Writes a firmware image to the device over the serial port. An Intel HEX file is parsed into a
 * flat byte image padded with 0xFF, the device is reset through Common, the bootloader handshake
 * is awaited, and the image is sent page by page. Each 256-byte page is echoed back by the device
 * and compared with the source. A one-byte command then either asks for the next page or ends the
 * upload. Progress and text go out through ProgressHandler and MessageHandler, and a false result
 * or an exception from Run means the upload did not complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using TSoloManager.Communication;
using TSoloManager.SoloDevice;

namespace TSoloManager.SoloDevice
{
    class FirmwareUpdate
    {
        public EventHandler<FirmwareUpdateProgressEventArgs> ProgressHandler;
        public EventHandler<FirmwareUpdateMessageEventArgs> MessageHandler;

        private ComPort _port;
        private const int FLASH_PAGE_SIZE = 256;
        private const int FLASH_SIZE = 65536;

        /// <summary>
        /// When true, Run skips the reset request and goes straight to waiting for the bootloader.
        /// </summary>
        public bool IgnoreReset = false;

        public FirmwareUpdate(ComPort port)
        {
            _port = port;
        }

        private void HandleError(string message)
        {
            MessageHandler?.Invoke(this, new FirmwareUpdateMessageEventArgs() { IsError = true, Message = message });
        }

        private void HandleInfo(string message)
        {
            MessageHandler?.Invoke(this, new FirmwareUpdateMessageEventArgs() { Message = message });
        }

        public bool Run(string firmwareFilename)
        {
            Common common = new Common(_port);
            byte[] buf = new byte[0];

            HandleInfo("Parse the firmware update file...");
            string[] content = File.ReadAllLines(firmwareFilename);
            ParseFirmwareFileContent(content, ref buf);

            HandleInfo("Try to reset the device...");
            // A failed reset is reported but does not stop the update; only the bootloader wait
            // below decides whether to go on.
            if (!IgnoreReset && !common.ResetDevice())
            {
                HandleError("Unable to reset the device!");
            }

            HandleInfo("Try to enter bootloader...");
            if (!AwaitBootloader())
            {
                HandleError("Unable to enter the bootloader!");
                return false;
            }

            HandleInfo("Start the firmware upload...");
            if(!UploadData(buf))
            {
                HandleError("Unable to write the firmware update!");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Compares the echoed page byte by byte with the 256 source bytes starting at posPage,
        /// returning false at the first difference.
        /// </summary>
        private bool ValidateFlashPage(byte[] source, int posPage, byte[] page)
        {
            for (int i = 0; i < FLASH_PAGE_SIZE; i++)
            {
                if (source[posPage + i] != page[i])
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Sends data in 256-byte pages and relies on its length being a whole number of pages,
        /// which ParseFirmwareFileContent provides. It returns false when a page echo is
        /// incomplete, and throws on a wrong echo or a missing acknowledge.
        /// </summary>
        private bool UploadData(byte[] data)
        {
            int page = 0;
            bool finish = false;
            int end = FLASH_PAGE_SIZE;

            Thread.Sleep(3000);
            do
            {
                
                end = FLASH_PAGE_SIZE * (page + 1);
                // The last page is the one whose end equals the data length. For example, a
                // 512-byte image finishes at page 1, where end is 512.
                if (end == data.Length)
                    finish = true;

                // Both buffers are cleared so the echo read below holds only bytes that answer
                // this page.
                _port.SerialPort.DiscardOutBuffer();
                _port.SerialPort.DiscardInBuffer();

                for (int i = page * FLASH_PAGE_SIZE; i < end; i++)
                {
                    byte[] buf = { data[i] };
                    _port.SerialPort.Write(buf, 0, 1);
                    // BytesWritten counts the bytes sent so far, so the last report equals BytesTotal.
                    ProgressHandler?.Invoke(this, new FirmwareUpdateProgressEventArgs() { BytesTotal = data.Length, BytesWritten = i + 1 });
                }

                // Confirmation
                int rx = 0;
                byte[] flashpage = new byte[FLASH_PAGE_SIZE];
                // Each failed read waits for one ReadByte timeout, so the 20 failures bound the
                // wait for the device to echo all 256 bytes.
                int failures = 20;
                while (rx < FLASH_PAGE_SIZE && failures > 0)
                {
                    if(_port.TryReceiveByte(ref flashpage[rx]))
                    {
                        rx++;
                    }
                    else
                    {
                        failures--;
                        Thread.Sleep(10);
                    }
                }
                // An incomplete echo ends the upload with false, while a complete but different
                // echo throws below.
                if (rx < FLASH_PAGE_SIZE)
                    return false;

                if (!ValidateFlashPage(data, (FLASH_PAGE_SIZE * page), flashpage))
                    throw new InvalidOperationException($"Received data for flash page {page} is invalid!");

                page++;

                // After the last page the device must answer 0x63; after any other page it must
                // answer 0x16 before the next page is sent.
                if (finish)
                {
                    // 'B'
                    _port.SerialPort.Write(new byte[] { 0x42 }, 0, 1);

                    byte rcv = 0;
                    // The pre-decrement allows at most 299 reads, and loops reaches 0 only when
                    // none of them returned the acknowledge.
                    int loops = 300;
                    while (rcv != 0x63 && --loops > 0)
                    {
                        _port.TryReceiveByte(ref rcv);
                    }
                    if (loops == 0)
                        throw new InvalidOperationException("Unable to finish the firmware update!");
                }
                else // 'o'
                {
                    _port.SerialPort.Write(new byte[] { 0x6f }, 0, 1);

                    byte rcv = 0;
                    int loops = 300;
                    while (rcv != 0x16 && --loops > 0)
                    {
                        _port.TryReceiveByte(ref rcv);
                        Thread.Sleep(10);
                    }
                    if (loops == 0)
                        throw new InvalidOperationException($"Missing confirmation at page {page}!");
                }

                Thread.Sleep(100);
            } while (!finish);

            return true;
        }

        private bool AwaitBootloader()
        {
            // The first phase reads up to 20 bytes looking for 0xD9. With the 500 ms read timeout
            // set by ComPort.OpenPort, this waits at most about ten seconds.
            int loops = 20;
            bool found = false;
            byte recv = 0;
            while (loops-- > 0 && !found)
            {
                recv = 0;
                if (_port.TryReceiveByte(ref recv) && recv == 0xD9)
                    found = true;
            }
            if (!found)
                return found;

            found = false;
            // The second phase makes up to five tries to send 0x70 and read back 0x80. The inner
            // counter starts at 5 with a pre-decrement, so each try reads at most four bytes after
            // a 500 ms pause.
            loops = 5;
            while (loops-- > 0 && !found)
            {
                _port.SerialPort.DiscardInBuffer();
                _port.SerialPort.DiscardOutBuffer();
                _port.SerialPort.Write(new byte[] { 0x70 }, 0, 1); // 'p'
                Thread.Sleep(500);

                recv = 0;
                int c = 5;
                while (recv != 0x80 && --c > 0)
                {
                    if (_port.TryReceiveByte(ref recv) && recv == 0x80)
                        found = true;
                }
            }

            return found;
        }

        private void ParseFirmwareFileContent(string[] content, ref byte[] result)
        {
            // https://en.wikipedia.org/wiki/Intel_HEX
            List<byte> list = new List<byte>();
            // Removes the ':' start code, so offsets follow the remaining hex text: length at 0,
            // address at 2, record type at 6 and data from 8.
            var seq = content.Select(x => x.Replace(":", ""));
            int count = 0;
            foreach (string item in seq)
            {
                // Fields follow the pattern LLAAAATT and then the data. For example, '10010000'
                // gives length 16, address 0x0100 and type 0.
                byte length = Convert.ToByte(item.Substring(0, 2), 16);
                int address = Convert.ToInt32(item.Substring(2, 4), 16);
                byte type = Convert.ToByte(item.Substring(6, 2), 16);

                count++;
                if (type == 0)
                {
                    // Each record's data goes to its address; gaps stay 0xFF, as erased flash.
                    while (list.Count < address + length)
                        list.Add(0xFF);
                    for (int i = 0; i < length; i++)
                    {
                        list[address + i] = Convert.ToByte(item.Substring(8 + (2 * i), 2), 16);
                    }
                }
                else if (type == 0x01)
                {
                    if (count != content.Length)
                        throw new InvalidOperationException("The EOF-Record does not match with physical Filelength!");
                }
                else
                {
                    throw new NotImplementedException("Extended segment addresses not implemented yet!");
                }

                // A data record on the last line means there is no end-of-file record, which is
                // rejected like a misplaced one.
                if (count == content.Length && type == 0x00)
                    throw new InvalidOperationException("The EOF-Record does not match with physical Filelength!");
            }

            // A 16-bit address plus its length can reach past 65536, so the image size is checked
            // against the flash.
            if (list.Count > FLASH_SIZE)
                throw new InvalidOperationException("Firmware content don't fit into the flash!");

            // Pads with 0xFF to a whole page so UploadData's end test matches: 300 bytes become
            // 512, two pages. An image of exactly 65536 bytes is already whole.
            if(list.Count < FLASH_SIZE)
            {
                while(list.Count % FLASH_PAGE_SIZE != 0)
                {
                    list.Add(0xFF);
                }
            }

            result = list.ToArray();
        }
    }


}
