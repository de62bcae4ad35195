/*
 * Drives the product center part of the main window: loading and redrawing the product page,
 * checking for online product updates, preparing ecosystem product packages, and installing the
 * standard skill. Heavy work runs through Task.Run, and the window is checked for disposal after
 * each await because it may close meanwhile. The busy and skillOperation fields keep these
 * operations from overlapping. productRequest discards stale page loads, and productMessage
 * carries a status text for the next ProductCenter redraw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalraDex {
    internal sealed partial class MainWindow : MonitorForm {
        /// <summary>
        /// Returns at once while any install or skill operation runs. With manualOnly and a guide
        /// URL, it just opens that link and skips preparation.
        /// </summary>
        async Task PrepareEcosystem(EcosystemProduct item, bool manualOnly) {
            if(busy || skillOperation) return;
            if(manualOnly && !String.IsNullOrEmpty(item.GuideUrl)) { Open(item.GuideUrl); return; }
            skillOperation=true;
            // The outer finally clears skillOperation on every path, including the early returns
            // after disposal and errors shown by the inner catch.
            try {
                try {
                    footerHint.Text="正在校验和准备 "+item.Name+" V"+item.Version+"…";
                    PreparedProduct p = await Task.Run(()=>EcosystemProducts.Prepare(item.Id,null));
                    if(IsDisposed) return;
                    if(manualOnly) { Open(p.Manual); return; }
                    // The await resumes on the UI thread, so the clipboard is set there, and the
                    // instruction is copied before the assistant is launched.
                    Clipboard.SetText(p.Instruction);
                    Detection d = await Task.Run(()=>Engine.Detect());
                    if(IsDisposed) return;
                    footerHint.Text="V"+item.Version+" 包已校验和准备；指令已复制，请在 WorkBuddy 粘贴发送并确认导入。";
                    // A detected executable that still exists is started through the shell;
                    // otherwise a dialog shows the prepared package path.
                    if(!String.IsNullOrEmpty(d.Exe) && File.Exists(d.Exe)) { var psi=new ProcessStartInfo(d.Exe); psi.UseShellExecute=true; Process.Start(psi); }
                    else MessageBox.Show(this,"产品包和部署指令已准备。请安装或打开 WorkBuddy，在新任务粘贴并发送；当前尚未导入。\r\n"+p.Package,"Galsalia");
                } catch(Exception ex) { if(!IsDisposed) MessageBox.Show(this,ex.Message,"Galsalia"); }
            } finally { skillOperation=false; }
        }
        async void ProductCenter() {
            // Each call takes a new ticket. If call A gets 5 and a later call B gets 6, A's load
            // finishing last fails the 5 != 6 check and is dropped, so only the newest request
            // draws the page.
            int request=++productRequest;
            Page("PRODUCT CENTER","产品中心。","查看已部署技能、获取更新，发现更多适合工作的产品。",false,0);
            // Set after Page so the checks after the await see that the product view is still the
            // one showing.
            productPage=true;
            Card("正在读取本机状态","正在核对技能、版本与助手位置…");
            Actions("返回工作台",HomeClick,"",null,"",false);
            try {
                var inventory=await Task.Run(()=>LoadProductCenter());
                if(IsDisposed||request!=productRequest||!productPage) return;
                ProductCenterView(inventory);
            } catch(Exception ex) {
                if(IsDisposed||request!=productRequest||!productPage) return;
                Page("PRODUCT CENTER","产品中心。","",false,0);
                productPage=true;
                Card("暂时无法读取",ex.Message);
                Actions("重新读取",ProductsClick,"返回工作台",HomeClick,"",false);
            }
        }
        async void CheckProductUpdates() {
            if(skillOperation || busy) return;
            primary.Enabled=false;
            productMessage="正在检查产品更新…";
            // The finally redraws the product center even when Refresh throws, so the loading text
            // is replaced.
            try { productMessage=await Task.Run(()=>OnlineProducts.Refresh(true)); } finally { if(!IsDisposed) ProductCenter(); }
        }
        /// <summary>
        /// Holds skillOperation for the whole install, manual or automatic, so ecosystem
        /// preparation and update checks stay out meanwhile.
        /// </summary>
        async Task InstallStandardSkill(bool automatic) { if(busy || skillOperation || IsDisposed) return; skillOperation=true; try { await InstallStandardSkillCore(automatic); } finally { skillOperation=false; } }
        async Task InstallStandardSkillCore(bool automatic) {
            if(busy || IsDisposed) return;
            ProductInventory inventory;
            try { inventory = await Task.Run(()=>ProductCenterService.Read()); } catch(Exception ex) { if(!automatic) MessageBox.Show(this,ex.Message,"Galsalia"); return; }
            if(IsDisposed) return;
            // Automatic runs stop silently when automatic updates are off or the inventory is not
            // eligible, just as read errors above are silent for them.
            if(automatic && (!ProductCenterService.AutomaticSkillUpdates || !ProductCenterService.CanAutomaticallyUpdate(inventory))) return;
            // Without an installable assistant, a known state or a ready workspace, a manual run
            // opens Setup and an automatic one just stops.
            if(!inventory.Assistant.CanInstall||inventory.State==null||!Engine.WorkspaceReady(inventory.State.Workspace)) { if(!automatic) Setup(); return; }
            if(inventory.Assessment.RequiresConsent) {
                if(automatic) return;
                // The wording depends on whether the installed skill is newer than this package;
                // automatic runs never install when consent is needed.
                string msg=inventory.Assessment.Downgrade ? "当前技能比本安装包更新。继续将完整备份，并安装本包 V0.4.7；客户资料保留。是否继续？" : "已有同名技能需要确认。将完整备份后安装新版，客户资料保留。是否继续？";
                if(MessageBox.Show(this,msg,"Galsalia",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK) return;
            }
            // Checked again because busy may have been set while the consent dialog was open.
            if(busy) return;
            busy=true; productMessage="正在安装技能，请稍等…"; if(productProgress!=null && !productProgress.IsDisposed) productProgress.Text=productMessage; if(footerHint!=null) footerHint.Text=productMessage; if(primary!=null) primary.Enabled=false;
            // On failure productMessage holds the error, shown in a dialog only for manual runs;
            // either way the finally clears busy and redraws the page if it is showing.
            try {
                // Keeps the recorded workspace; otherwise Engine proposes one from a Galsalia
                // folder under the user's Personal folder.
                string target=inventory.State!=null && !String.IsNullOrEmpty(inventory.State.Workspace)?inventory.State.Workspace:Engine.ProposedWorkspace(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"Galsalia"));
                var progress = new Action<string>(message => {
                    // Progress arrives from a worker thread, so each message is posted to the UI
                    // thread, and dropped if the window has no handle or is disposed.
                    if(IsHandleCreated && !IsDisposed) BeginInvoke((Action)(() => {
                        if(productProgress!=null && !productProgress.IsDisposed) productProgress.Text=message;
                        if(footerHint!=null && !footerHint.IsDisposed) footerHint.Text=message;
                    }));
                });
                // The assessment is passed only when consent was required and given, otherwise
                // null; the result replaces the shared state field.
                state = await Task.Run(()=>Engine.Install(target,inventory.Assistant,inventory.State,inventory.Assessment.RequiresConsent?inventory.Assessment:null,progress));
                productMessage="外贸标准技能 V0.4.7 已部署。可以开始使用。";
            } catch(Exception ex) { productMessage="本次安装尚未完成："+ex.Message; if(!automatic && !IsDisposed) MessageBox.Show(this,productMessage,"Galsalia",MessageBoxButtons.OK,MessageBoxIcon.Information); } finally { busy=false; if(!IsDisposed) { if(primary!=null && !primary.IsDisposed) primary.Enabled=true; if(productPage) ProductCenter(); } }
        }
    }
}
