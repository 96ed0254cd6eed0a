/*
 * Resolves the roaming, local and documents folders through one Resolve step that tests can steer.
 * A redirect root takes precedence and maps each folder to a subdirectory named after the enum
 * value. Without a root, a registered violation callback is invoked and resolution throws; the
 * real system path is returned only when neither is set. Both settings are written and read with
 * Volatile so other threads see them.
 */
namespace Obvitia.Session;

/// <summary>
/// Obvitia 持久化文件的根目录。测试可整体重定向，或禁止解析真实目录。
/// </summary>
public static class UserFolders
{
    private static string? _testRoot;
    private static Action<string>? _realFolderResolvedInTest;

    /// <summary><c>%AppData%\Obvitia</c>。</summary>
    public static string RoamingObvitia => Path.Combine(Resolve(Environment.SpecialFolder.ApplicationData), "Obvitia");

    /// <summary><c>%LocalAppData%\Obvitia</c>。</summary>
    public static string LocalObvitia => Path.Combine(Resolve(Environment.SpecialFolder.LocalApplicationData), "Obvitia");

    /// <summary>用户的文档目录。</summary>
    public static string Documents => Resolve(Environment.SpecialFolder.MyDocuments);

    /// <summary>测试用：把所有目录重定向到给定根目录下。</summary>
    public static void RedirectForTests(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException("The test root must be a fully qualified path.", nameof(root));
        }
        Volatile.Write(ref _testRoot, root);
    }

    /// <summary>测试用：未重定向时一旦解析真实目录，先回调再抛异常。</summary>
    public static void ForbidRealFoldersForTests(Action<string> onViolation)
    {
        ArgumentNullException.ThrowIfNull(onViolation);
        Volatile.Write(ref _realFolderResolvedInTest, onViolation);
    }

    private static string Resolve(Environment.SpecialFolder folder)
    {
        var overrideRoot = Volatile.Read(ref _testRoot);
        if (overrideRoot is not null)
        {
            // With root C:\t, RoamingObvitia becomes C:\t\ApplicationData\Obvitia.
            return Path.Combine(overrideRoot, folder.ToString());
        }
        var onViolation = Volatile.Read(ref _realFolderResolvedInTest);
        if (onViolation is not null)
        {
            // The callback receives the folder name and the current stack trace, separated by a
            // newline, before the exception is thrown.
            onViolation(folder.ToString() + Environment.NewLine + Environment.StackTrace);
            throw new InvalidOperationException(
                $"A test process resolved the real {folder} folder. Tests must only use the root given to UserFolders.RedirectForTests.");
        }
        return Environment.GetFolderPath(folder);
    }
}
