// Stand-in for the Shellify library, which no registry serves here: only what appinvoker calls.
// Load checks that a file is a Windows shell link (.lnk) and throws when it is not one.
using System;
using System.IO;

namespace Shellify
{
    public class ShellLinkFile
    {
        static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public static ShellLinkFile Load(string filename)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filename)))
            {
                if (reader.ReadInt32() != 0x4C || new Guid(reader.ReadBytes(16)) != LinkClsid)
                {
                    throw new InvalidDataException("Not a shell link: " + filename);
                }
            }
            return new ShellLinkFile();
        }
    }
}
