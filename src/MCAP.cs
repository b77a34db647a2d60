using System;
using System.Threading;

namespace MCAPUtil
{
    class MCAP
    {
        private unsafe hid_device_* MCAP_handle;
        private short vid;
        private short pid;

        public MCAP()
        {
            vid = 5347;
            pid = 1798;
        }

        public unsafe int Open()
        {
            // A handle that is already open is reused, so calling Open twice does not reopen the
            // device.
            if (MCAP_handle == null)
            {
                MCAP_handle = Module1.hid_open((ushort)vid, (ushort)pid, null, 0);
            }
            if (MCAP_handle != null)
            {
                // Non-blocking mode lets read_packet poll against its own deadline instead of waiting
                // forever in a read.
                Module1.hid_set_nonblocking(MCAP_handle, 1, 100);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 when nothing was open, so a repeated Close does no harm.
        /// </summary>
        public unsafe int Close()
        {
            if (MCAP_handle != null)
            {
                Module1.hid_close(MCAP_handle);
                MCAP_handle = null;
                return 1;
            }

            return 0;
        }

        public short getPid()
        {
            return pid;
        }
        public void setPid(short newPid)
        {
            pid = newPid;
        }
        public short getVid()
        {
            return vid;
        }
        public void setVid(short newVid)
        {
            vid = newVid;
        }

        /* returns 1 if bootloder device is found, 0 otherwise */
        public int CheckForBootloader()
        {
            return Module1.FindDevice(1137, 57173, 0);
        }

        /* returns 1 if device has FPGA_prog flag set, 0 otherwise */
        public unsafe int CheckForFpgaProg()
        {
            // Uses its own fixed ids and ignores the vid/pid fields set through setVid/setPid.
            ushort myVid = 5347;
            ushort myPid = 61440;
            int ret = 0;
        
            hid_device_* pDevice = Module1.hid_open(myVid, myPid, null, 1);

            if (pDevice != null)
                ret = 1;
            Module1.hid_close(pDevice);
        
            return ret;
        }

        /* A command is one report: byte 1 holds its letter ('v' version, 'd' diagnostics, 'e' eye
           status, 'c' pending event, 'r' E300 auto-ring on, 'b' bootloader). The box answers with
           the letter in byte 0 and its text from byte 1. */
        private unsafe int Send(byte command, byte* data)
        {
            Module1.memset(data, 0, 65);
            data[1] = command;
            if (MCAP_handle == null)
                return -1;
            return Module1.hid_write(MCAP_handle, data, 65);
        }

        /* returns the box's answer to command, "" if it doesn't answer */
        private unsafe string Request(byte command)
        {
            byte* data = stackalloc byte[65];
            if (Send(command, data) < 0 || read_packet(data) <= 0)
                return "";
            return new string((sbyte*)data + 1);
        }

        public string GetVersion()
        {
            return Request((byte)'v');
        }

        public string GetDiag()
        {
            return Request((byte)'d');
        }

        public string GetEye()
        {
            return Request((byte)'e');
        }

        public string CheckEvent()
        {
            return Request((byte)'c');
        }

        public string EnableE300AutoRing()
        {
            return Request((byte)'r');
        }

        /* the box restarts in its bootloader, so it gives no answer */
        public unsafe int StartBootloader()
        {
            byte* data = stackalloc byte[65];
            return Send((byte)'b', data);
        }

        /* returns the box's product name, "" when no box is open or it has gone */
        public unsafe string GetManufacturer()
        {
            char* name = stackalloc char[128];
            if (MCAP_handle == null || Module1.hid_get_product_string(MCAP_handle, name, 128) < 0)
                return "";
            return new string(name);
        }

        private unsafe int read_packet(byte* data)
        {
            return read_packet(data, 400); // default timeout
        }

        private unsafe int read_packet(byte* data, uint timeout)
        {
            Thread.Sleep(10); // wait a bit so we actually see this work

            int buff = -1;
            long now;
            long end_time;
            int loop_count = 0;
            // Timeout is in milliseconds and a tick is 100 ns, so 400 ms becomes 400 * 10000 =
            // 4,000,000 ticks.
            end_time = DateTime.Now.Ticks + (timeout * 10000);
            now = DateTime.Now.Ticks;
            buff = -1;

            // The caller's buffer must hold at least 65 bytes, since both the clear and every read use
            // that length.
            Module1.memset(data, 0, 65);

            do
            {
                switch (Module1.use_read_int)
                {
                    case 0:

                        buff = Module1.hid_read(MCAP_handle, data, 65);

                        if (Module1.read_confirmed == 0)
                        {
                            if (*data == 'x' || *data == 0)
                            {
                                buff = Module1.hid_read_int(MCAP_handle, data, 65); // throw away first result
                                if (buff > 0)
                                {
                                    Module1.use_read_int = 1;
                                }
                            }
                            else
                            {
                                Module1.read_confirmed = 1;
                            }
                        }
                        break;
                    case 1:
                          buff = Module1.hid_read_int(MCAP_handle, data, 65); // This will give us a valid value, or -1 for invalid value
                          break;
              }
              Thread.Sleep(1);
              loop_count++; // if we don't see the results we want after so many calls, we'll return

              now = DateTime.Now.Ticks;
              // data[0] is the command result
              if (buff > 0 && *data != 0) break;

            } while (end_time > now);

            // On timeout this is the last read result, which can still be 0 or -1, so callers must
            // check it before using the data.
            return buff; // >0 if read successful, 0 if no data available. -1 if read fail
        }
    }
} // namespace MCAPUtil
