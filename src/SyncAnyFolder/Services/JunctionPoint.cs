using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SyncAnyFolder.Services;

/// <summary>
/// Directory Junction (mount point) creation on NTFS – without external tool. Requires NO elevation,
/// works on local NTFS volume.
/// </summary>
public static class JunctionPoint
{
    private const int FSCTL_SET_REPARSE_POINT = 0x900A4;
    private const int FSCTL_GET_REPARSE_POINT = 0x900A8;
    private const int FSCTL_DELETE_REPARSE_POINT = 0x900AC;
    private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;

    private const uint GENERIC_WRITE = 0x40000000;
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    private const uint OPEN_EXISTING = 3;

    /// <summary>\??\ prefix - internal NT path inside the reparse tag (without it the junction does not work).</summary>
    private const string NonInterpretedPathPrefix = @"\??\";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice, int dwIoControlCode,
        byte[]? inBuffer, int nInBufferSize,
        byte[]? outBuffer, int nOutBufferSize,
        out int pBytesReturned, nint lpOverlapped);

    /// <summary>Creates a junction: empty tag directory <paramref name="junctionPath"/> -> target <paramref name="targetPath"/>.</summary>
    public static void Create(string junctionPath, string targetPath)
    {
        // The path stored in the reparse data has to be absolute, so a relative target is first
        // resolved against the current directory.
        targetPath = Path.GetFullPath(targetPath);
        if (!Directory.Exists(targetPath))
            throw new IOException($"Katalog docelowy nie istnieje: {targetPath}");
        if (Directory.Exists(junctionPath) || File.Exists(junctionPath))
            throw new IOException($"Ścieżka już istnieje: {junctionPath}");

        // The junction starts as an ordinary empty directory, and the reparse data is then
        // attached to it.
        Directory.CreateDirectory(junctionPath);

        // The handle is opened without sharing, so no other handle can be open on the directory
        // while its reparse data is being set.
        using var handle = OpenReparsePoint(junctionPath, GENERIC_WRITE);

        byte[] substituteNt = Encoding.Unicode.GetBytes(NonInterpretedPathPrefix + targetPath);
        byte[] printName = Encoding.Unicode.GetBytes(targetPath);

        // REPARSE_DATA_BUFFER (mount point): 8B header + 8B name offsets/lengths + PathBuffer
        int pathBufferLength = substituteNt.Length + 2 + printName.Length + 2; // ends with two zero null-terminators
        byte[] buffer = new byte[16 + pathBufferLength];
        using (var ms = new MemoryStream(buffer))
        using (var w = new BinaryWriter(ms))
        {
            w.Write(IO_REPARSE_TAG_MOUNT_POINT);
            // This counts everything after the 8-byte header: the 8 bytes of offsets and lengths
            // plus the path buffer (36 in the example above).
            w.Write((ushort)(8 + pathBufferLength)); // ReparseDataLength
            w.Write((ushort)0);                      // Reserved
            // MountPointReparseBuffer (0x10 with header):
            w.Write((ushort)0);                      // SubstituteNameOffset
            // Name lengths are in bytes and do not include the terminator.
            w.Write((ushort)substituteNt.Length);    // SubstituteNameLength
            // The print name starts after the substitute name and its 2-byte terminator.
            w.Write((ushort)(substituteNt.Length + 2)); // PrintNameOffset
            w.Write((ushort)printName.Length);       // PrintNameLength
            w.Write(substituteNt);
            w.Write((ushort)0);
            w.Write(printName);
            w.Write((ushort)0);
        }

        if (!DeviceIoControl(handle, FSCTL_SET_REPARSE_POINT, buffer, buffer.Length, null, 0, out _, nint.Zero))
        {
            int err = Marshal.GetLastWin32Error();
            handle.Dispose(); // opened without sharing: the delete needs it closed
            try { Directory.Delete(junctionPath); } catch { /* empty directory otherwise */ }
            throw new IOException($"Nie udało się utworzyć junction (błąd Win32 {err}).");
        }
    }

    /// <summary>Is <paramref name="path"/> a junction?</summary>
    public static bool IsJunction(string path)
    {
        // Symbolic links also carry the ReparsePoint attribute, so GetTarget's tag check is what
        // tells a junction apart.
        if (!Directory.Exists(path)) return false;
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReparsePoint) == 0) return false;
        return GetTarget(path) is not null;
    }

    /// <summary>Returns the target of the junction, or null if it is not a mount point.</summary>
    public static string? GetTarget(string junctionPath)
    {
        using var handle = OpenReparsePoint(junctionPath, GENERIC_READ);
        // 16 KB is the largest reparse data buffer Windows allows.
        var buffer = new byte[16384];
        bool ok = DeviceIoControl(handle, FSCTL_GET_REPARSE_POINT, null, 0, buffer, buffer.Length, out int returned, nint.Zero);
        // A failed read counts as "not a junction" rather than an error, but OpenReparsePoint can
        // still throw.
        if (!ok) return null;

        // Layout: tag at 0, substitute offset at 8, its length at 10, path buffer at 16. The
        // offset is relative to the path buffer.
        uint tag = BitConverter.ToUInt32(buffer, 0);
        if (tag != IO_REPARSE_TAG_MOUNT_POINT) return null;
        ushort substituteOffset = BitConverter.ToUInt16(buffer, 8);
        ushort substituteLength = BitConverter.ToUInt16(buffer, 10);
        string nt = Encoding.Unicode.GetString(buffer, 16 + substituteOffset, substituteLength);
        // The NT prefix is stripped, so the caller gets the same form of path that Create was
        // given.
        if (nt.StartsWith(NonInterpretedPathPrefix))
            nt = nt[NonInterpretedPathPrefix.Length..];
        return nt;
    }

    /// <summary>Deletes the JUNCTION (reparse point), not the contents of the target directory.</summary>
    public static void Delete(string junctionPath)
    {
        // Refusing non-junctions ensures a real directory is never handed to the deletion below.
        if (!IsJunction(junctionPath))
            throw new IOException($"Odmowa usunięcia: {junctionPath} nie jest dowiązaniem junction.");

        using (var handle = OpenReparsePoint(junctionPath, GENERIC_WRITE))
        {
            // REPARSE_DATA_BUFFER header with the tag only - required for deletion.
            var buffer = new byte[8];
            BitConverter.GetBytes(IO_REPARSE_TAG_MOUNT_POINT).CopyTo(buffer, 0);
            if (!DeviceIoControl(handle, FSCTL_DELETE_REPARSE_POINT, buffer, buffer.Length, null, 0, out _, nint.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                throw new IOException($"Nie udało się usunąć reparse point (błąd Win32 {err}).");
            }
        }
        // The delete is not recursive, so anything still inside makes it throw instead of being
        // deleted.
        Directory.Delete(junctionPath, recursive: false); // now the directory is empty
    }

    private static SafeFileHandle OpenReparsePoint(string path, uint access)
    {
        // Backup semantics are required to open a directory, and OPEN_REPARSE_POINT opens the link
        // itself rather than its target.
        var handle = CreateFile(path, access, 0, nint.Zero, OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, nint.Zero);
        if (handle.IsInvalid)
            throw new IOException($"Nie można otworzyć ścieżki {path} (błąd Win32 {Marshal.GetLastWin32Error()}).");
        return handle;
    }
}
