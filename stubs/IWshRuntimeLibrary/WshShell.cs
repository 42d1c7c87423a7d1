// Stand-in for the Windows Script Host COM interop IWshRuntimeLibrary (normally a COM reference).
// WshShell.CreateShortcut loads an existing .lnk file (target, description, working directory,
// arguments); IWshShortcut.Save writes a shell link file in the [MS-SHLLINK] binary format.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        /// <summary>
        /// Any path is accepted here; the WSH method gives an error unless the path ends in .lnk or
        /// .url.
        /// </summary>
        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    /// <summary>
    /// Only four properties exist here; the WSH shortcut object also has IconLocation, Hotkey,
    /// WindowStyle, RelativePath and FullName.
    /// </summary>
    public interface IWshShortcut
    {
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string TargetPath { get; set; }
        string Arguments { get; set; }
        void Save();
    }

    internal sealed class WshShortcut : IWshShortcut
    {
        // LinkFlags bits ([MS-SHLLINK] 2.1.1)
        private const uint HasLinkTargetIdList = 0x01, HasLinkInfo = 0x02, HasName = 0x04, HasRelativePath = 0x08;
        private const uint HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;
        private const int HeaderSize = 0x4C;
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
        // LocalBasePath is in the system ANSI code page; Latin-1 exists on net48 and .NET Core alike.
        private static readonly Encoding Ansi = Encoding.GetEncoding("iso-8859-1");

        private readonly string _pathLink;
        private string _description = "", _workingDirectory = "", _targetPath = "", _arguments = "";

        public WshShortcut(string pathLink)
        {
            _pathLink = pathLink;
            if (File.Exists(pathLink))
            {
                Load(File.ReadAllBytes(pathLink));
            }
        }

        public string Description { get => _description; set => _description = value ?? ""; }
        public string WorkingDirectory { get => _workingDirectory; set => _workingDirectory = value ?? ""; }
        public string TargetPath { get => _targetPath; set => _targetPath = value ?? ""; }
        public string Arguments { get => _arguments; set => _arguments = value ?? ""; }

        /// <summary>
        /// Here the target is kept only as a LinkInfo path on a fixed drive with volume serial 0,
        /// with no LinkTargetIDList and zeroed file times and size; the Windows shell link object
        /// also stores an item ID list and the target's attributes and times.
        /// </summary>
        public void Save()
        {
            uint flags = IsUnicode;
            if (_targetPath.Length > 0) flags |= HasLinkInfo;
            if (_description.Length > 0) flags |= HasName;
            if (_workingDirectory.Length > 0) flags |= HasWorkingDir;
            if (_arguments.Length > 0) flags |= HasArguments;

            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                // ShellLinkHeader (2.1)
                w.Write(HeaderSize);
                w.Write(LinkClsid.ToByteArray());
                w.Write(flags);
                w.Write(0x80);              // FileAttributes: FILE_ATTRIBUTE_NORMAL
                w.Write(new byte[32]);      // CreationTime, AccessTime, WriteTime, FileSize, IconIndex
                w.Write(1);                 // ShowCommand: SW_SHOWNORMAL
                w.Write(new byte[12]);      // HotKey, Reserved1, Reserved2, Reserved3

                // LinkInfo (2.3) with VolumeID and LocalBasePath (ANSI + Unicode), empty CommonPathSuffix
                if (_targetPath.Length > 0)
                {
                    byte[] ansiPath = Ansi.GetBytes(_targetPath + "\0");
                    byte[] unicodePath = Encoding.Unicode.GetBytes(_targetPath + "\0");
                    const int infoHeaderSize = 0x24, volumeIdSize = 0x11;
                    int basePathOffset = infoHeaderSize + volumeIdSize;
                    int suffixOffset = basePathOffset + ansiPath.Length;
                    int unicodeBasePathOffset = suffixOffset + 1;
                    int unicodeSuffixOffset = unicodeBasePathOffset + unicodePath.Length;
                    int infoSize = unicodeSuffixOffset + 2;
                    foreach (int value in new[] { infoSize, infoHeaderSize, 1 /* VolumeIDAndLocalBasePath */,
                        infoHeaderSize, basePathOffset, 0 /* no CommonNetworkRelativeLink */, suffixOffset,
                        unicodeBasePathOffset, unicodeSuffixOffset })
                    {
                        w.Write(value);
                    }
                    // VolumeID (2.3.1): size, DRIVE_FIXED, serial 0, label offset 0x10, empty label
                    foreach (int value in new[] { volumeIdSize, 3, 0, 0x10 })
                    {
                        w.Write(value);
                    }
                    w.Write((byte)0);
                    w.Write(ansiPath);
                    w.Write((byte)0);           // CommonPathSuffix ""
                    w.Write(unicodePath);
                    w.Write((short)0);          // CommonPathSuffixUnicode ""
                }

                // StringData (2.4), in the specified order
                WriteStringData(w, _description);
                WriteStringData(w, _workingDirectory);
                WriteStringData(w, _arguments);

                w.Write(0);                     // TerminalBlock
                w.Flush();
                File.WriteAllBytes(_pathLink, stream.ToArray());
            }
        }

        private static void WriteStringData(BinaryWriter w, string value)
        {
            if (value.Length == 0) return;
            w.Write((ushort)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        private void Load(byte[] data)
        {
            try
            {
                using (var r = new BinaryReader(new MemoryStream(data)))
                {
                    if (data.Length < HeaderSize || r.ReadInt32() != HeaderSize || new Guid(r.ReadBytes(16)) != LinkClsid)
                    {
                        return;
                    }
                    uint flags = r.ReadUInt32();
                    r.BaseStream.Position = HeaderSize;
                    if ((flags & HasLinkTargetIdList) != 0)
                    {
                        int idListSize = r.ReadUInt16();
                        r.BaseStream.Position += idListSize;
                    }
                    if ((flags & HasLinkInfo) != 0)
                    {
                        int start = (int)r.BaseStream.Position;
                        int infoSize = r.ReadInt32(), infoHeaderSize = r.ReadInt32(), infoFlags = r.ReadInt32();
                        r.ReadInt32();              // VolumeIDOffset
                        int basePathOffset = r.ReadInt32();
                        r.ReadInt32();              // CommonNetworkRelativeLinkOffset
                        int suffixOffset = r.ReadInt32();
                        int unicodeBasePathOffset = infoHeaderSize >= 0x24 ? r.ReadInt32() : 0;
                        int unicodeSuffixOffset = infoHeaderSize >= 0x24 ? r.ReadInt32() : 0;
                        if ((infoFlags & 1) != 0)   // VolumeIDAndLocalBasePath
                        {
                            string basePath = unicodeBasePathOffset != 0
                                ? ReadNullTerminated(data, start + unicodeBasePathOffset, true)
                                : ReadNullTerminated(data, start + basePathOffset, false);
                            string suffix = unicodeSuffixOffset != 0
                                ? ReadNullTerminated(data, start + unicodeSuffixOffset, true)
                                : suffixOffset != 0 ? ReadNullTerminated(data, start + suffixOffset, false) : "";
                            _targetPath = basePath + suffix;
                        }
                        r.BaseStream.Position = start + infoSize;
                    }
                    bool unicode = (flags & IsUnicode) != 0;
                    if ((flags & HasName) != 0) _description = ReadStringData(r, unicode);
                    if ((flags & HasRelativePath) != 0) ReadStringData(r, unicode);
                    if ((flags & HasWorkingDir) != 0) _workingDirectory = ReadStringData(r, unicode);
                    if ((flags & HasArguments) != 0) _arguments = ReadStringData(r, unicode);
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is ArgumentException)
            {
                _description = _workingDirectory = _targetPath = _arguments = "";
            }
        }

        private static string ReadStringData(BinaryReader r, bool unicode)
        {
            int count = r.ReadUInt16() * (unicode ? 2 : 1);
            byte[] bytes = r.ReadBytes(count);
            if (bytes.Length < count) throw new EndOfStreamException();
            return (unicode ? Encoding.Unicode : Ansi).GetString(bytes);
        }

        private static string ReadNullTerminated(byte[] data, int offset, bool unicode)
        {
            int step = unicode ? 2 : 1, end = offset;
            if (offset < 0 || offset >= data.Length) throw new EndOfStreamException();
            while (end + step <= data.Length && (data[end] != 0 || (unicode && data[end + 1] != 0))) end += step;
            return (unicode ? Encoding.Unicode : Ansi).GetString(data, offset, end - offset);
        }
    }
}
