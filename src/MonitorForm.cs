/*
 * A Windows Forms base form that rescales its controls when the window moves to a display with a
 * different DPI. It records the window's DPI once the handle exists. When the DPI-change message
 * arrives, it scales controls and pixel-unit fonts by the ratio of the new DPI to the old, then
 * applies the suggested bounds. The fonts it creates are tracked and disposed on the next rescale
 * or when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalraDex {

internal class MonitorForm : Form {

  private struct NativeRectangle {
   internal int Left, Top, Right, Bottom;
  }
  /// <summary>
  /// Only fonts created by ScalePixelFonts go here; the controls' original fonts are never disposed
  /// by this form.
  /// </summary>
  private readonly List<Font> displayFonts=new List<Font>();
  private float displayDpi;
  [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);

  /// <summary>
  /// Falls back to the Graphics DPI when GetDpiForWindow is unavailable or returns 0.
  /// </summary>
  protected float WindowDpi() {
   try { uint dpi=GetDpiForWindow(Handle); if(dpi!=0) return dpi; }
   catch(EntryPointNotFoundException) {}
   using(var graphics=CreateGraphics()) return graphics.DpiX;
  }
  protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); displayDpi=WindowDpi(); }
  protected override void WndProc(ref Message m) {
   // 0x02E0 is WM_DPICHANGED. The message falls through to default handling when no DPI has been
   // recorded yet, or when the new DPI in the low word of WParam is zero or unchanged.
   if(m.Msg!=0x02E0 || m.LParam==IntPtr.Zero || displayDpi<=0) { base.WndProc(ref m); return; }
   int newDpi=(int)(m.WParam.ToInt64() & 0xffff);
   if(newDpi<=0 || newDpi==displayDpi) { base.WndProc(ref m); return; }
   // LParam points to the suggested window rectangle. Setting Result to zero marks the message as
   // handled.
   var suggested=(NativeRectangle)Marshal.PtrToStructure(m.LParam,typeof(NativeRectangle));
   var bounds=Rectangle.FromLTRB(suggested.Left,suggested.Top,suggested.Right,suggested.Bottom);
   float oldDpi=displayDpi; displayDpi=newDpi;
   DisplayDpiChanged(oldDpi,newDpi,bounds);
   m.Result=IntPtr.Zero;
  }
  protected virtual void DisplayDpiChanged(float oldDpi,float newDpi,Rectangle suggested) {
   // For example, moving from 96 to 144 DPI gives a factor of 1.5. A maximized or minimized window
   // keeps its bounds.
   ScaleDisplay(newDpi/oldDpi);
   if(WindowState==FormWindowState.Normal) Bounds=suggested;
  }
  protected void ScaleDisplay(float factor) {
   if(Math.Abs(1-factor)<0.001f) return;
   var replacements=new Dictionary<Font,Font>();
   int oldCount=displayFonts.Count;
   SuspendLayout();
   try { Scale(new SizeF(factor,factor)); ScalePixelFonts(this,factor,replacements); }
   finally { ResumeLayout(true); }
   // Fonts from the previous rescale are disposed only after the controls have switched to their
   // replacements. The map creates one new font per distinct old font, so controls that shared a
   // font still share one.
   for(int i=0;i<oldCount;i++) displayFonts[i].Dispose();
   displayFonts.RemoveRange(0,oldCount);
  }
  private void ScalePixelFonts(Control parent,float factor,Dictionary<Font,Font> fonts) {
   // Children are handled before their parent. Fonts in units other than pixels are left
   // unchanged.
   foreach(Control child in parent.Controls) ScalePixelFonts(child,factor,fonts);
   var font=parent.Font;
   if(font.Unit!=GraphicsUnit.Pixel) return;
   Font replacement;
   if(!fonts.TryGetValue(font,out replacement)) {
    replacement=new Font(font.FontFamily,font.Size*factor,font.Style,GraphicsUnit.Pixel,font.GdiCharSet);
    fonts.Add(font,replacement);
    displayFonts.Add(replacement);
   }
   parent.Font=replacement;
  }
  protected override void Dispose(bool disposing) {
   base.Dispose(disposing);
   if(!disposing) return;
   foreach(var font in displayFonts) font.Dispose();
   displayFonts.Clear();
  }
 }
}
