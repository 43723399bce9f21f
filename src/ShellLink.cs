using System;
using System.IO;
using System.Text;

/// <summary>
/// A Windows shortcut (.lnk) read and written in the Shell Link Binary File Format [MS-SHLLINK]:
/// the header, LinkInfo with the local base path, and the string data. Other parts of a shortcut
/// are skipped on reading and not written.
/// </summary>
internal sealed class ShellLink
{
    private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");
    private const int HeaderSize = 0x4C;
    private const int HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
    private const int VolumeIdAndLocalBasePath = 0x1;
    private readonly string path;
    internal string TargetPath = "", Arguments = "", WorkingDirectory = "", Description = "";
    /// <summary>The icon as "path,index".</summary>
    internal string IconLocation = "";
    /// <summary>1 normal, 3 maximised, 7 minimised.</summary>
    internal int WindowStyle = 1;

    private ShellLink(string path) { this.path = path; }

    /// <summary>
    /// A missing file gives a blank shortcut that Save creates; a file that isn't a shortcut reads
    /// as one with no target.
    /// </summary>
    internal static ShellLink Open(string path)
    {
        ShellLink link = new ShellLink(path);
        if (!File.Exists(path)) return link;
        byte[] data = File.ReadAllBytes(path);
        try { link.Read(new BinaryReader(new MemoryStream(data))); }
        catch (Exception error)
        {
            if (!(error is EndOfStreamException || error is InvalidDataException || error is ArgumentException || error is IndexOutOfRangeException)) throw;
            return new ShellLink(path);
        }
        return link;
    }

    private void Read(BinaryReader reader)
    {
        if (reader.ReadInt32() != HeaderSize || new Guid(reader.ReadBytes(16)) != LinkClsid) throw new InvalidDataException("Not a shortcut.");
        int flags = reader.ReadInt32();
        reader.ReadBytes(4 + 8 + 8 + 8 + 4);
        int iconIndex = reader.ReadInt32();
        WindowStyle = reader.ReadInt32();
        reader.ReadBytes(2 + 2 + 4 + 4);
        if ((flags & HasLinkTargetIdList) != 0) reader.ReadBytes(reader.ReadUInt16());
        if ((flags & HasLinkInfo) != 0) { int size = reader.ReadInt32(); reader.BaseStream.Position -= 4; TargetPath = ReadLinkInfo(reader.ReadBytes(size)); }
        bool unicode = (flags & IsUnicode) != 0;
        if ((flags & HasName) != 0) Description = ReadString(reader, unicode);
        if ((flags & HasRelativePath) != 0) ReadString(reader, unicode);
        if ((flags & HasWorkingDir) != 0) WorkingDirectory = ReadString(reader, unicode);
        if ((flags & HasArguments) != 0) Arguments = ReadString(reader, unicode);
        if ((flags & HasIconLocation) != 0) IconLocation = ReadString(reader, unicode) + "," + iconIndex;
    }

    private static string ReadLinkInfo(byte[] info)
    {
        int headerSize = BitConverter.ToInt32(info, 4), flags = BitConverter.ToInt32(info, 8);
        if ((flags & VolumeIdAndLocalBasePath) == 0) return "";
        // A header of 0x24 bytes or more also carries the Unicode forms of both paths.
        if (headerSize >= 0x24)
        {
            int baseUnicode = BitConverter.ToInt32(info, 0x1C), suffixUnicode = BitConverter.ToInt32(info, 0x20);
            if (baseUnicode != 0) return ReadZero(info, baseUnicode, true) + (suffixUnicode != 0 ? ReadZero(info, suffixUnicode, true) : "");
        }
        return ReadZero(info, BitConverter.ToInt32(info, 0x10), false) + ReadZero(info, BitConverter.ToInt32(info, 0x18), false);
    }

    private static string ReadZero(byte[] data, int start, bool unicode)
    {
        int end = start;
        if (unicode) { while (data[end] != 0 || data[end + 1] != 0) end += 2; return Encoding.Unicode.GetString(data, start, end - start); }
        while (data[end] != 0) end++;
        return Encoding.Default.GetString(data, start, end - start);
    }

    private static string ReadString(BinaryReader reader, bool unicode)
    {
        int count = reader.ReadUInt16();
        return unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
    }

    internal void Save()
    {
        int comma = IconLocation.LastIndexOf(','), iconIndex = 0;
        string icon = comma >= 0 && int.TryParse(IconLocation.Substring(comma + 1), out iconIndex) ? IconLocation.Substring(0, comma) : IconLocation;
        int flags = IsUnicode | (TargetPath.Length > 0 ? HasLinkInfo : 0) | (Description.Length > 0 ? HasName : 0) | (WorkingDirectory.Length > 0 ? HasWorkingDir : 0) | (Arguments.Length > 0 ? HasArguments : 0) | (icon.Length > 0 ? HasIconLocation : 0);
        using (MemoryStream buffer = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(buffer))
        {
            writer.Write(HeaderSize); writer.Write(LinkClsid.ToByteArray()); writer.Write(flags);
            // File attributes, the three file times and the file size stay zero.
            writer.Write(new byte[4 + 8 + 8 + 8 + 4]);
            writer.Write(iconIndex); writer.Write(WindowStyle);
            // Hot key and reserved fields.
            writer.Write(new byte[2 + 2 + 4 + 4]);
            if (TargetPath.Length > 0) writer.Write(LinkInfo(TargetPath));
            foreach (string text in new[] { Description, WorkingDirectory, Arguments, icon })
                if (text.Length > 0) { writer.Write((ushort)text.Length); writer.Write(Encoding.Unicode.GetBytes(text)); }
            // The terminal block that ends the extra data.
            writer.Write(0);
            writer.Flush();
            File.WriteAllBytes(path, buffer.ToArray());
        }
    }

    // A LinkInfo with a 0x24-byte header: a fixed-drive VolumeID with an empty label, the path in
    // the ANSI code page and again in Unicode, and empty common path suffixes.
    private static byte[] LinkInfo(string target)
    {
        byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
        byte[] ansi = Encoding.Default.GetBytes(target + "\0"), unicode = Encoding.Unicode.GetBytes(target + "\0");
        int volumeOffset = 0x24, baseOffset = volumeOffset + volume.Length, suffixOffset = baseOffset + ansi.Length;
        int baseUnicodeOffset = suffixOffset + 1, suffixUnicodeOffset = baseUnicodeOffset + unicode.Length, size = suffixUnicodeOffset + 2;
        using (MemoryStream buffer = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(buffer))
        {
            foreach (int field in new[] { size, 0x24, VolumeIdAndLocalBasePath, volumeOffset, baseOffset, 0, suffixOffset, baseUnicodeOffset, suffixUnicodeOffset }) writer.Write(field);
            writer.Write(volume); writer.Write(ansi); writer.Write((byte)0); writer.Write(unicode); writer.Write((short)0);
            writer.Flush();
            return buffer.ToArray();
        }
    }
}
