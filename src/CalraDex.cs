/*
 * Draws a fixed four-slide feature panel and declares the plain data records for customer notes,
 * inbox proposals, events, receipts and actions. FeatureShowcase keeps a current slide index, and
 * a caller moves it through SetSlide. OnPaint then reads that index to pick matching entries from
 * five parallel text arrays. The record classes hold only public fields with non-null defaults and
 * have no behaviour, apart from one display string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using CalraDex;

namespace CalraDex {
internal sealed class FeatureShowcase : Control {
    internal int Slide { get; private set; }
    /// <summary>
    /// Multiplies every pixel size used in OnPaint. Setting it does not repaint the control, so a
    /// caller must invalidate it afterwards.
    /// </summary>
    internal float LayoutScale = 1f;
    /// <summary>
    /// titles, bodies, flows, names and behaviors each hold four entries indexed by Slide. Adding a
    /// slide means extending all of them, the chars array in OnPaint and the modulus in SetSlide.
    /// </summary>
    readonly string[] titles = {
        "一个域名，开启完整建档。",
        "把专业经验，变成开发策略。",
        "一封开发信，写好也评好。",
        "记录每次推进，下次继续。"
    };
    readonly string[] bodies = {
        "核实客户主体、整理公开资料，把事实、来源和待核事项保存到位。",
        "结合我方产品与客户事实，分析匹配、客户阶段和下一步切入点。",
        "Writer 起草，独立 Critic 评分，按扣分修订并复评，交出待你确认的稿件。",
        "客户档案、联系人往来、日志与状态保持衔接，后续工作有据可查。"
    };
    readonly string[][] flows = {
        new[] { "域名 / 名片", "核实与背调", "客户档案" },
        new[] { "公司事实", "客户分析", "开发策略" },
        new[] { "Writer 初稿", "独立评审", "修订与确认" },
        new[] { "档案与往来", "日志与状态", "下一次接续" }
    };
    readonly string[] names = { "博以广知", "纳以融通", "图以成事", "是以求真" };
    readonly string[] behaviors = {
        "追问来源，核对条件，保持学习。",
        "先理解使用者，再设计应用。",
        "交出可用成果，把下一步接上。",
        "说明已知与未知，用事实修正。"
    };
    internal FeatureShowcase() {
        DoubleBuffered = true;
        BackColor = Brand.Mint;
        Size = new Size(700, 270);
        AccessibleRole = AccessibleRole.Graphic;
        // Runs SetSlide so AccessibleName is filled before the first paint.
        SetSlide(0);
    }
    internal void SetSlide(int value) {
        // Wraps steps past either end for values from -4 upward, so -1 becomes 3 and 4 becomes 0.
        Slide = (value + 4) % 4;
        AccessibleName = titles[Slide] + bodies[Slide];
        // Queues a repaint so the new slide is drawn.
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = LayoutScale;
        // Truncates toward zero: with s = 1.5, P(13) is 19.
        Func<int, int> P = n => (int)(n * s);
        // At the default width of 700 and scale 1, pad is 24 and the usable width w is 652.
        int pad = P(24), w = Width - pad * 2;
        // Insets the frame by one pixel and shrinks it by three so the border stroke stays inside
        // the client area.
        using (var frame = Brand.Round(new RectangleF(1, 1, Width - 3, Height - 3), P(12))) {
            using (var fill = new SolidBrush(Brand.Mint)) g.FillPath(fill, frame);
            using (var pen = new Pen(Brand.Line)) g.DrawPath(pen, frame);
        }
        using (var giant = new Font("Microsoft YaHei UI", 149.33333f * s, FontStyle.Bold, GraphicsUnit.Pixel)) {
            string[] chars = { "博", "纳", "图", "是" };
            // Draws the slide's glyph at alpha 16 as a faint watermark, positioned from the right
            // edge and shifted above the top.
            using (var mark = new SolidBrush(Color.FromArgb(16, Brand.Teal))) g.DrawString(chars[Slide], giant, mark, Width - P(175), -P(13));
        }
        using (var eyebrow = new Font(Font.FontFamily, 12f * s, FontStyle.Bold, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, "免费基础能力  /  " + (Slide + 1).ToString("00"), eyebrow, new Rectangle(pad, P(21), w, P(23)), Brand.Teal, TextFormatFlags.SingleLine);
        using (var title = new Font(Font.FontFamily, 22.666666f * s, FontStyle.Bold, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, titles[Slide], title, new Rectangle(pad, P(55), w, P(35)), Brand.Ink, TextFormatFlags.WordBreak);
        using (var body = new Font(Font.FontFamily, 13.333333f * s, FontStyle.Regular, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, bodies[Slide], body, new Rectangle(pad, P(97), w, P(53)), Brand.Muted, TextFormatFlags.WordBreak);
        // Splits w into three boxes with two gaps: at w = 652 and gap = 19, boxw is (652 - 38) / 3
        // = 204.
        int gap = P(19), boxw = (w - gap * 2) / 3, y = P(160), h = P(40);
        for (int i = 0; i < 3; i++) {
            var item = new Rectangle(pad + i * (boxw + gap), y, boxw, h);
            // Fills only the third box teal to mark the flow's result. Its text colour is swapped
            // to white in the next call.
            using (var card = Brand.Round(item, P(7))) using (var fill = new SolidBrush(i == 2 ? Brand.Teal : Color.White)) g.FillPath(fill, card);
            using (var font = new Font(Font.FontFamily, 13.333333f * s, FontStyle.Bold, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, flows[Slide][i], font, item, i == 2 ? Color.White : Brand.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            // Centres an arrow in the gap after each of the first two boxes.
            if (i < 2) TextRenderer.DrawText(g, "→", Font, new Rectangle(item.Right, y, gap, h), Brand.Teal, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        using (var footer = new Font(Font.FontFamily, 12f * s, FontStyle.Regular, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, names[Slide] + " · " + behaviors[Slide], footer, new Rectangle(pad, P(220), w, P(26)), Brand.Teal, TextFormatFlags.WordBreak);
    }
}

/// <summary>
/// Every string defaults to empty rather than null, so readers can concatenate and compare without
/// null checks.
/// </summary>
internal sealed class CustomerNote {
    public int Schema = 1;
    public int Revision = 1;
    public string Id = "", Text = "", CreatedAt = "", Status = "saved", Clarification = "", UpdatedAt = "", LastError = "";
    public InboxProposal Proposal;
    public InboxReceipt Receipt;
    public string DecisionFeedback = "";
}
internal sealed class InboxProposal {
    public string Id = "", Summary = "", CreatedAt = "";
    public int NoteRevision;
    public List<InboxEvent> Events = new List<InboxEvent>();
    public List<string> Questions = new List<string>();
}
internal sealed class InboxEvent {
    public string CustomerId = "", ContextVersion = "", Project = "", Contact = "", EventDate = "", Summary = "", Source = "", NextAction = "";
    public string Owner = "", DueDate = "", WaitingFor = "";
    public string CustomerExpectedDate = "", CommittedDate = "", ReviewDate = "", NextActionDate = "", CommunicationKey = "";
    public string[] EvidencePaths = new string[0];
    public Dictionary<string, string> EvidenceHashes = new Dictionary<string, string>();
    public List<string> Facts = new List<string>();
    public List<string> Judgments = new List<string>();
    public List<string> TeamOpinions = new List<string>();
    public List<string> OpenQuestions = new List<string>();
}
internal sealed class InboxCustomer {
    public string Id = "", Name = "", Relative = "", Log = "", State = "", Overview = "", Profile = "", RecordId = "", Conflict = "";
    /// <summary>
    /// Text shown when the customer is placed in a list control, for example in a combo box.
    /// </summary>
    public override string ToString() { return Name + " · " + Relative; }
}
/// <summary>
/// One write that was made to a file. It records the file's relative path, whether the file
/// existed, its earlier content, the hashes before and after the write, and the block that was
/// written.
/// </summary>
internal sealed class InboxWrite { public bool Existed; public string Relative = "", Before = "", BeforeHash = "", AfterHash = "", Block = ""; }
internal sealed class InboxReceipt {
    /// <summary>
    /// A new receipt starts with Status "prepared" and Operation "apply" unless these are set.
    /// </summary>
    public string Id = "", NoteId = "", ProposalId = "", At = "", Status = "prepared", Error = "";
    public string Operation = "apply", ParentReceiptId = "";
    public List<InboxWrite> Writes = new List<InboxWrite>();
}
internal sealed class InboxAction { public string Id = "", NoteId = "", Customer = "", CustomerId = "", Project = "", Title = "", Owner = "", Due = "", WaitingFor = ""; public bool Done; }
}
