/*
 * Collects an invite code and validates it by calling the entitlement endpoint through a relay
 * client built from that code. Only after this succeeds is the code saved as the subscription
 * token; Accepted is then set and the window closes. Every handled failure leaves the window open
 * with a message. The message distinguishes a rejected code (401), other server statuses, network
 * or timeout problems, and a save that fails after validation. An optional reason passed in is
 * shown as an error when the window opens.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using Obvitia.Relay;
using Obvitia.Session;

namespace Obvitia.Windows;

/// <summary>
/// 设置 → 授权 页（邀请码与支持回执）的
/// 「输入邀请码」sheet——Mac `InviteCodeSheetController.swift` 的 Windows
/// 平替。点「继续」由本窗口自己先通过
/// `GET /v1/me` 验总闸（用户面读取本地投影，会碰网络）判定有效，才落盘
/// `subscription_token`；未通过留在本窗口内显逐句。
/// <para>验总闸的失败类型与顶栏「笔费查询」（EntitlementCheckAsync）复用
/// 同一套异常分支；本窗口表达力再多一档——服务端 401（码不认）单独措辞，
/// 这是输入新码的唯一时机，复用「未授权」（指顶栏共享 token）会诱导用户
/// 去找一个本来就没坏的 token。</para>
/// </summary>
public partial class InviteCodeWindow : Window
{
    /// <summary>True 表示验总闸通过且已落盘（Mac `InviteCodeSheetController.accepted`）。</summary>
    public bool Accepted { get; private set; }

    public InviteCodeWindow(string? reason = null)
    {
        InitializeComponent();
        if (reason is not null) ShowError(reason);
        Loaded += (_, _) =>
        {
            // 聚焦该落在输入框而非某按钮（焦点令牌在按钮上会把回车烧掉——
            // macOS 侧同一条踩坑，makeFirstResponder(textField)）。
            CodeBox.Focus();
        };
    }

    private async void OnOk(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        // The code is trimmed first, so input that is only whitespace counts as empty and never
        // reaches the network.
        if (code.Length == 0)
        {
            ShowError("邀请码是空的");
            return;
        }

        // The button stays disabled while the request is awaited, so a second click cannot start a
        // parallel probe. The finally block re-enables it.
        OkButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // 用被验证的码本身构造探测 client（没有已存 token 能代表这一问），
            // 命中总闸语义与 `RelayClient.GetEntitlementAsync` XML doc 同款。
            var probe = new RelayClient(AppConfig.Load().RelayBaseUrl, code, null);
            // If this call throws, the save and Accepted are skipped, so a code is never stored
            // unless it was validated.
            await probe.GetEntitlementAsync(CancellationToken.None);

            // An I/O or access failure here is caught by the last handler, which leaves Accepted
            // false even though validation passed.
            AppConfig.SaveSubscriptionToken(code);
            Accepted = true;
            Close();
        }
        catch (RelayException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            ShowError("这个邀请码服务端不认 —— 检查是不是复制少了或多了，或者已被撤销。");
        }
        catch (RelayException ex)
        {
            ShowError($"服务端拒绝了：HTTP {(int)ex.StatusCode} {ex.Code}");
        }
        // 连接被拒/解析失败（HttpRequestException）与本地超时（TaskCanceledException）
        // 归一到「连不上服务端」—— 用户可操作的是同一件事（查网络）。
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError("连不上 OBVITIA 服务端 —— 检查网络后再试。");
        }
        // 验证通过却存不下来极罕见;但绝不能静默失败(SaveSubscriptionToken
        // 原本直接外抛 → 点「继续」整队崩),落地为同款逐句留窗。
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ShowError("邀请码验证通过但存不下来：" + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            OkButton.IsEnabled = true;
        }
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        // 「稍后再说」只关窗——没碰 token，不会有「未授权」误判
        // （Mac `InviteCodeSheetController.wire()` 的 sendAction 撤销注释）。
        Close();
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
}
