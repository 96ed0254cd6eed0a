using System.Runtime.InteropServices;

namespace Obvitia.Session.Archive;

/// <summary>
/// 把目录送进回收站，而不是永久删掉。
/// </summary>
public static class RecycleBin
{
    /// <summary>
    /// 送进回收站，成功返回 <c>true</c>。测试可用 <see cref="ReplaceForTests"/> 换掉真实的 Shell 调用。
    /// </summary>
    internal static bool Send(string folder)
    {
        if (_testStandIn is { } standIn)
        {
            return standIn(folder);
        }
        return SendWithShell(folder);
    }

    /// <summary>
    /// 测试时替换实际的发送实现；传 <c>null</c> 恢复。
    /// </summary>
    public static void ReplaceForTests(Func<string, bool>? standIn) => _testStandIn = standIn;
    private static Func<string, bool>? _testStandIn;

    private const uint FO_DELETE = 3;

    internal const ushort FOF_ALLOWUNDO = 0x0040;

    /// <summary>静默 —— 不弹任何界面。</summary>
    internal const ushort FOF_NO_UI =
        0x0004      // FOF_SILENT
        | 0x0010    // FOF_NOCONFIRMATION
        | 0x0200    // FOF_NOCONFIRMMKDIR
        | 0x0400;   // FOF_NOERRORUI

    /// <summary>
    /// Allow-undo is what routes the delete to the recycle bin instead of erasing the folder.
    /// </summary>
    internal const ushort ProductFlags = FOF_ALLOWUNDO | FOF_NO_UI;

    private static bool SendWithShell(string folder) => ShellDelete(folder, ProductFlags) == 0;

    /// <summary>
    /// 调用 Shell 删除；非 64 位进程直接返回 -1。
    /// </summary>
    internal static int ShellDelete(string path, ushort flags)
    {
        // A 32-bit process never reaches the shell and reports -1, so Send returns false there.
        if (!Environment.Is64BitProcess)
        {
            return -1;
        }
        // The path is made absolute against the current directory before the shell receives it.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = Path.GetFullPath(path) + "\0",   // 双空终止 —— pFrom 是缓冲区不是字符串
            fFlags = flags,
        };
        // A nonzero return is passed through unchanged as the failure code.
        var code = SHFileOperation(ref op);
        // 返回 0 时还要看 fAnyOperationsAborted：操作被中止也算失败。
        return code != 0 ? code : op.fAnyOperationsAborted ? -1 : 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Sequential layout sends the fields in declaration order, so this order has to match the
    /// shell32 structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }
}
