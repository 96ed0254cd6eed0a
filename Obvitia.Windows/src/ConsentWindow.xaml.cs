/*
 * Builds the consent dialog from the shared consent corpus, using its Chinese strings for the
 * headline, lede, acknowledgement and one stacked block per item. Each item has a semibold title
 * and its body lines. Every string goes through AppendMarkdownBold, which turns ** pairs into
 * semibold runs. Agree records consent on the gate first, then sets Granted and closes. Decline
 * only closes, so Granted stays false for the caller reading it after the dialog ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Obvitia.Session;

namespace Obvitia.Windows;

/// <summary>
/// 会前 OOBE 同意的 Windows 形式（「分享语字段与赞赏的关系」就印在这里）。与引擎侧同意
/// 门（quicksilver_pending_reply / share_captured 的 HttpProgress::NeedsConsent）
/// 同闸、同版本戳——点「同意」双侧同时生效，不必重复点（见 UserConsentGate.cs）。
///
/// 这里只是对话框**形状**落地；模态期语义（膳魔瓶正文、Esc 不复用为「事后删除」、
/// 继续按钮语义）延到产品面设计期，与 Mac 同一道待定。
/// </summary>
public partial class ConsentWindow : Window
{
    private readonly UserConsentGate _gate;

    /// <summary>True 表示用户点了「同意」；Dialog=No 时读此项
    /// （UserAgreementSheetController.swift 的 didAgree 同款）。</summary>
    public bool Granted { get; private set; }

    public ConsentWindow(UserConsentGate gate)
    {
        InitializeComponent();
        _gate = gate;

        // 同一份 replies.tsv 的非事件语料（分区 _obvitia_consent*）——
        // 正文/措辞改动只改那份，与内置自动回复同一条通道（UserConsentStrings.swift:6-8）。
        var corpus = ConsentCorpus.Shared;
        HeadlineText.Text = corpus.Headline.Zh;
        // Existing inlines are cleared so that only corpus text remains before runs are appended.
        LedeText.Inlines.Clear();
        AppendMarkdownBold(LedeText, corpus.Lede.Zh);
        AcknowledgeText.Text = corpus.Acknowledge.Zh;
        foreach (var item in corpus.Items)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var itemTitle = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = ObvitiaTheme.Primary,   // No.6 forest，documented ~9.9:1 on card white
                Margin = new Thickness(0, 0, 0, 4),
            };
            AppendMarkdownBold(itemTitle, item.Title.Zh);
            panel.Children.Add(itemTitle);
            foreach (var line in item.Lines)
            {
                var body = new TextBlock
                {
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = ObvitiaTheme.Secondary,
                    Margin = new Thickness(0, 0, 0, 3),
                };
                AppendMarkdownBold(body, line.Zh);
                panel.Children.Add(body);
            }
            ItemsPanel.Children.Add(panel);
        }
    }

    // 拆 **bold** 段，其余字面（避免 TextBlock 把未闭合的 `*` 吞掉）。
    private static void AppendMarkdownBold(TextBlock target, string text)
    {
        // Splitting on ** makes the odd indices the bold spans. For example, "a **b** c" gives ["a
        // ", "b", " c"], and only "b" (index 1) is semibold. An unmatched marker, as in "x**y",
        // makes everything after it bold.
        var parts = text.Split("**");
        for (int i = 0; i < parts.Length; i++)
        {
            // Empty pieces, such as those from leading or doubled markers, are skipped without
            // renumbering, so the odd/even parity still matches the markers.
            if (parts[i].Length == 0) continue;
            var run = new Run(parts[i]);
            if (i % 2 == 1) run.FontWeight = FontWeights.SemiBold;
            target.Inlines.Add(run);
        }
    }

    private void OnAgree(object sender, RoutedEventArgs e)
    {
        // The gate is granted before Granted is set and the window closes, so the consent is
        // already recorded when the caller checks Granted.
        _gate.Grant();
        Granted = true;
        Close();
    }

    private void OnDecline(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
