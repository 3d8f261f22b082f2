/*
 * Wraps a native USBTMC library through P/Invoke so .NET code can list instruments, open one by
 * its descriptor string, send text commands, and read back text, raw bytes or big-endian floats. A
 * process-wide flag makes the native init call run once, before the first device search or open.
 * Each instance holds one native handle, which the constructor obtains and every write and read
 * then uses with the current timeout. Dispose or the finalizer releases that handle once. Reads
 * are trimmed to the byte count the library reports, and arbitrary blocks are parsed from their
 * "#N" length header.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Calrerel.LibUSBTMC
{
    public class LibUsbtmc : IDisposable
    {
        /// <summary>
        /// Negative values mirror the native library's return codes; success is 0, and the read and
        /// write wrappers accept any non-negative result.
        /// </summary>
        public enum ErrorCode
        {
            SUCCES = 0,
            NO_DLL_FOUND = -1,
            ERROR_NOLIB = -20,
            ERROR_NOLIB_OPEN = -21,
            ERROR_LIBUSB_EMTSTR = -22,
            NOVISADEVICES = -23,
            LIBUSB_DEVICE_NOT_PRESENT = -24,
            LIBUSB_PROTOCOL_ERROR = -25,
            ERROR_INVALID_PARAM = -26
        }

        /// <summary>
        /// Static, so it is shared by every instance; once true, Init never calls usbtmc_init
        /// again.
        /// </summary>
        private static bool _libraryInit;

        private const string LIB_USBTMC_DLL = "libusbtmc_x64.dll";

        /// <summary>
        /// With the next constant this sizes the device-list buffer at 127 × 256 = 32512
        /// characters, and it also caps how many entries the split returns.
        /// </summary>
        private const int MAX_DEVICES = 127;
        private const int MAX_DEVICE_STR_LEN = 256;

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void usbtmc_init();

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void usbtmc_get_version(StringBuilder version, uint versionLength);

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int usbtmc_find_devices(StringBuilder usbtmcDevices, uint bufferSize);

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int usbtmc_open(StringBuilder instrDescriptor, ref uint handle);

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int usbtmc_write(ref uint handle, StringBuilder command, uint commandLength,
            uint timeoutMs);

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int usbtmc_read(ref uint handle, [Out] byte[] data, uint bytecount, uint timeoutMs);

        [DllImport(LIB_USBTMC_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int usbtmc_close(ref uint handle);

        private bool disposed;

        private uint _deviceHandle;
        private uint _timeoutMs;

        /// <summary>
        /// The device is opened at construction, so a failed open throws from here and no instance
        /// is returned.
        /// </summary>
        public LibUsbtmc(string device, uint timeoutMs = 5000)
        {
            _deviceHandle = 0;
            _timeoutMs = timeoutMs;
            Open(device);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls, or a later finalizer run, harmless.
            if (disposed)
                return;

            // A handle of 0 is treated as "not open", so close is only called for a handle that
            // Open filled in.
            if (_deviceHandle > 0)
            {
                usbtmc_close(ref _deviceHandle);
            }
            _deviceHandle = 0;
            disposed = true;
        }

        ~LibUsbtmc()
        {
            Dispose(false);
        }

        private static void Init()
        {
            if (_libraryInit)
            {
                return;
            }
            usbtmc_init();
            _libraryInit = true;
        }

        /// <summary>
        /// Probes for the DLL by calling the cheapest export; only a missing DLL is reported, and
        /// any other exception propagates.
        /// </summary>
        public static ErrorCode CheckDll()
        {
            try
            {
                const uint bufferSize = 10;
                usbtmc_get_version(new StringBuilder((int)bufferSize), bufferSize);
            }
            catch (DllNotFoundException)
            {
                return ErrorCode.NO_DLL_FOUND;
            }
            return ErrorCode.SUCCES;
        }

        public static string Version()
        {
            const uint bufferSize = 10;
            var versionString = new StringBuilder((int)bufferSize);
            try
            {
                usbtmc_get_version(versionString, bufferSize);
            }
            catch (DllNotFoundException)
            {
                // On a missing DLL the error name is returned in place of a version string.
                return ErrorCode.NO_DLL_FOUND.ToString();
            }
            return versionString.ToString();
        }

        public static string[] FindDevices()
        {
            Init();
            var devices = new StringBuilder(MAX_DEVICES * MAX_DEVICE_STR_LEN);
            int result = usbtmc_find_devices(devices, MAX_DEVICES * MAX_DEVICE_STR_LEN);
            if (result != Convert.ToInt32(ErrorCode.SUCCES))
            {
                throw new InvalidOperationException("libusbtmc FindDevices() error: " + (ErrorCode)result);
            }

            // The library returns devices separated by newlines; with a limit of 127, any text
            // past the 126th newline stays in the last element.
            var arrayDevices = devices.ToString().Split(new[] { '\n' }, MAX_DEVICES);

            // An empty list splits to a single "" element, so a first entry under 2 characters is
            // treated as no devices found.
            if (arrayDevices[0].Length < 2)
            {
                return new string[0];
            }
            return arrayDevices;

        }

        private void Open(string device)
        {
            Init();
            // The native call writes the new handle through the ref, and Dispose later passes that
            // handle to close.
            int result = usbtmc_open(new StringBuilder(device), ref _deviceHandle);
            if (result != Convert.ToInt32(ErrorCode.SUCCES))
            {
                throw new InvalidOperationException("libusbtmc Open() error: " + (ErrorCode)result);
            }
        }

        /// <summary>
        /// This applies only to later Write and Read calls; a call already in progress is not
        /// affected.
        /// </summary>
        public void SetTimeout(uint timeoutMs)
        {
            _timeoutMs = timeoutMs;
        }

        public void Write(string scpiCommand)
        {
            var command = new StringBuilder(scpiCommand);
            // Adds the newline terminator when it is missing, so "*IDN?" goes out as 6 characters
            // and "*IDN?\n" is sent unchanged.
            if (!scpiCommand.EndsWith("\n"))
            {
                command.Append('\n');
            }
            uint commandLen = Convert.ToUInt32(command.Length);
            int result = usbtmc_write(ref _deviceHandle, command, commandLen, _timeoutMs);
            if (result < Convert.ToInt32(ErrorCode.SUCCES))
            {
                throw new InvalidOperationException("libusbtmc Write() error: " + (ErrorCode)result);
            }
        }

        public byte[] Read(uint bytes)
        {
            var data = new byte[bytes];
            // On success the result is the number of bytes actually read, which can be less than
            // requested.
            int result = usbtmc_read(ref _deviceHandle, data, bytes, _timeoutMs);
            if (result < Convert.ToInt32(ErrorCode.SUCCES))
            {
                throw new InvalidOperationException("libusbtmc Query() error: " + (ErrorCode)result);
            }
            // Drops the unused tail, e.g. Read(4096) with a result of 20 returns 20 bytes.
            data = data.Take(result).ToArray();
            return data;
        }

        public string[] Read()
        {
            var data = Read(4096);
            // Reads at most 4096 bytes, decodes them as UTF-8 and splits on commas, so "1.0,2.0\n"
            // gives "1.0" and "2.0\n", keeping the terminator.
            return Encoding.UTF8.GetString(data, 0, data.Count()).Split(',');
        }

        /// <summary>
        /// Sends a SCPI command to the USBTMC devices
        /// </summary>
        /// <param name="scpiCommand">SCPI command to be sent</param>
        /// <returns>Response split in the comma delimited elements</returns>
        public string[] Query(string scpiCommand)
        {
            // The reply is read right after the write, using the same timeout.
            Write(scpiCommand);
            return Read();
        }

        public float[] ReadFloats(uint nrFloats)
        {
            // The buffer is one byte longer than the read count; removing that byte leaves exactly
            // nrFloats × 4 bytes, whatever the result was, and bytes not filled stay zero.
            var byteValues = new byte[(nrFloats * 4) + 1];
            int result = usbtmc_read(ref _deviceHandle, byteValues, nrFloats * 4, _timeoutMs);
            if (result < Convert.ToInt32(ErrorCode.SUCCES))
            {
                throw new InvalidOperationException("libusbtmc ReadFloats() error: " + (ErrorCode)result);
            }
            byteValues = byteValues.Take(byteValues.Count() - 1).ToArray();

            return ByteToFloatConvertor(byteValues);
        }

        /// <summary>
        /// Perform an arbitrary block program data read - IEEE 488.2 - section 8.7.9
        /// Read first 2 bytes that shall contain "#N"
        /// Read nr of length bytes: Number of length bytes = N
        /// Read all the data bytes + "\n"
        /// Return all the data bytes minus the trailing "\n"
        /// </summary>
        public byte[] ReadArbitratyBlock()
        {
            //read the # and amount of data in the block
            var temp = Read(2);
            if (temp[0] != '#')
            {
                throw new InvalidOperationException("libusbtmc ReadArbitratyBlockFloat() error: Invalid arbitrary blockRead data does not start with #");
            }
            // N is a single ASCII digit giving how many length digits follow; e.g. "#3" then "512"
            // means 512 data bytes.
            uint nrOfLengthBytes = uint.Parse(Encoding.UTF8.GetString(temp, 1, 1));
            temp = Read(nrOfLengthBytes);
            uint amountOfDataInput = Convert.ToUInt32(Encoding.UTF8.GetString(temp, 0, temp.Count()));
            
            //read the data and return the data bytes
            var data = Read(amountOfDataInput + 1);
            // Removes the last byte received, which is the terminator when the full block arrived.
            data = data.Take(data.Count() - 1).ToArray();
            return data;
        }

        public float[] ReadArbitratyBlockFloat()
        {
            var byteValues = ReadArbitratyBlock();
            return ByteToFloatConvertor(byteValues);
        }

        /// <summary>
        /// Treats the input as big-endian 4-byte floats; leftover bytes beyond a multiple of 4 are
        /// ignored, since the array length uses integer division.
        /// </summary>
        private float[] ByteToFloatConvertor(byte[] byteArray)
        {
            var floatArray = new float[(byteArray.Count() / 4)];
            int j = 0;
            if (BitConverter.IsLittleEndian)
            {
                // Reversing the whole array byte-swaps each float and also reverses their order;
                // walking down from the end undoes the order. E.g. with 8 bytes, i=8 reads
                // reversed bytes 4–7 (original bytes 3,2,1,0, the first float), then i=4 reads the
                // second.
                byteArray = byteArray.Reverse().ToArray();
                for (int i = byteArray.Count(); i >= 4; i = i - 4)
                {
                    floatArray[j] = BitConverter.ToSingle(byteArray, i - 4);
                    j++;
                }
            }
            else
            {
                // On a big-endian host the bytes already match BitConverter's order and are read
                // in place.
                for (int i = 0; i + 4 <= byteArray.Count(); i = i + 4)
                {
                    floatArray[j] = BitConverter.ToSingle(byteArray, i);
                    j++;
                }
            }
            return floatArray;
        }
    }
}
