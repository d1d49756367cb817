/*
 * Reports a fixed driver platform and checks whether an executable's PE header targets the running
 * operating system's bitness.
 */
using System;
using System.IO;
using PlayerLogic.Interfaces.Utils;
using System.Runtime.CompilerServices;

namespace PlayerLogic.Utils
{
    public class SeleniumWebDriverHelper : ISeleniumWebDriverHelper
    {
        /// <summary>
        /// Gets the driver platform
        /// </summary>
        /// <returns>platform</returns>
        public string GetDriverPlatform()
        {
            return "win64";
        }

        /// <summary>
        /// Determines wether driver is matching OS version
        /// </summary>
        /// <param name="filePath">executable file path</param>
        /// <returns>status</returns>
        public bool IsDriverMatchOsVersion(string filePath)
        {
            try
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // The file must start with the MZ signature of the PE format.
                    if (reader.ReadUInt16() != 0x5A4D)
                    {
                        return false;
                    }

                    // Offset 0x3C holds the file position of the PE header.
                    fileStream.Seek(0x3C, SeekOrigin.Begin);
                    uint peHeaderOffset = reader.ReadUInt32();

                    fileStream.Seek(peHeaderOffset, SeekOrigin.Begin);

                    // The PE header must open with the PE\0\0 signature, and the machine type
                    // follows it directly.
                    if (reader.ReadUInt32() != 0x00004550)
                    {
                        return false;
                    }

                    ushort machineType = reader.ReadUInt16();

                    // x64 images match only a 64-bit OS and i386 images only a 32-bit one; any
                    // other machine type returns false.
                    switch (machineType)
                    {
                        case 0x8664:
                            return Is64BitOperatingSystem;
                        case 0x014c:
                            return !Is64BitOperatingSystem;
                        default:
                            return false;
                    }
                }
            }
            catch
            {
                // Unreadable or truncated files also return false.
                return false;
            }
        }

        private static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }
    }
}
