/*
 * Shows a window that runs SetupCore.Install, or SetupCore.Uninstall when Main receives
 * "/uninstall", and replaces the instructions in a read-only text box with the returned message or
 * the error. Both buttons are disabled while the call runs synchronously on the UI thread. On
 * success the action button is hidden; on failure it is enabled again so the user can retry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class SetupForm:Form{
 /// <summary>
 /// removing fixes at construction which operation the action button runs.
 /// </summary>
 readonly TextBox text=new TextBox();readonly Button action=new Button(),close=new Button();readonly bool removing;
 public SetupForm(bool uninstall){
  removing=uninstall;Text="Zvočni podnapisi – "+(removing?"odstranitev povezave":"namestitev povezave");
  AutoScaleMode=AutoScaleMode.Dpi;Font=new Font("Segoe UI",11F);ClientSize=new Size(680,480);MinimumSize=new Size(560,420);StartPosition=FormStartPosition.CenterScreen;
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(24)};
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute,60));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,60));
  var title=new Label{Text="Zvočni podnapisi",Font=new Font("Segoe UI",22,FontStyle.Bold),Dock=DockStyle.Fill,ForeColor=Color.FromArgb(17,27,44),AutoSize=false};
  text.Multiline=true;text.ReadOnly=true;text.ScrollBars=ScrollBars.Vertical;text.Dock=DockStyle.Fill;text.BackColor=SystemColors.Window;text.BorderStyle=BorderStyle.FixedSingle;text.TabIndex=0;text.AccessibleName="Navodila in stanje namestitve";
  text.Text=removing?"Odstrani lokalno povezavo za posebno hitrost podnapisov. Dodane glasovne različice bodo odstranjene, običajne nastavitve JAWS pa ohranjene. Varnostne kopije profilov ostanejo na računalniku.\r\n\r\nRazširitev v Chromu lahko še naprej bere z običajno hitrostjo.":"Ta program omogoči posebno hitrost podnapisov z JAWS ali NVDA. Potrebuješ tudi razširitev Zvočni podnapisi iz Spletne trgovine Chrome.\r\n\r\nNamesti se samo za trenutnega uporabnika, brez skrbniških pravic. V obstoječe glasovne profile JAWS 2025/2026 doda svoje različice hitrosti. Običajne glasovne nastavitve ohrani in prej shrani varnostne kopije. JAWS se ne bo samodejno zaprl.\r\n\r\nPodprto: Windows 10/11 x64; JAWS 2025/2026 ali NVDA 2024.1 in novejši.\r\n\r\nNamestitvena mapa: "+SetupCore.Folder;
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(0,12,0,0)};
  close.Text="&Zapri";close.AutoSize=true;close.MinimumSize=new Size(110,36);close.DialogResult=DialogResult.Cancel;close.TabIndex=2;close.Click+=(s,e)=>Close();
  action.Text=removing?"&Odstrani":"&Namesti";action.AutoSize=true;action.MinimumSize=new Size(110,36);action.TabIndex=1;
  bottom.Controls.Add(close);bottom.Controls.Add(action);layout.Controls.Add(title);layout.Controls.Add(text);layout.Controls.Add(bottom);Controls.Add(layout);
  AcceptButton=action;CancelButton=close;
  // Focus starts on the instructions text so it is read first.
  Shown+=(s,e)=>text.Focus();
  action.Click+=delegate{
   action.Enabled=false;close.Enabled=false;UseWaitCursor=true;
   try{
    text.Text=removing?SetupCore.Uninstall():SetupCore.Install();
    // After success Close becomes the accept button, because action is hidden.
    action.Visible=false;AcceptButton=close;
   }catch(Exception ex){
    text.Text="Postopka ni bilo mogoče dokončati.\r\n\r\n"+ex.Message+"\r\n\r\nPomoč: jana.novak@example.com";
    // Only the action button is re-enabled here; the finally block restores Close for both
    // outcomes.
    action.Enabled=true;
   }finally{
    UseWaitCursor=false;close.Enabled=true;
    // The caret is moved to the start so the new message is read from its first line.
    text.Focus();text.SelectionStart=0;text.SelectionLength=0;text.ScrollToCaret();
    // The form's accessible name changes after each run, marking that a result is shown.
    AccessibleName=Text+" – rezultat je prikazan";
   }
  };
 }
}
/// <summary>
/// The "/uninstall" argument is matched case-insensitively anywhere in args.
/// </summary>
public static class SetupProgram{[STAThread]public static void Main(string[] args){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupForm(Array.Exists(args,x=>x.Equals("/uninstall",StringComparison.OrdinalIgnoreCase))));}}
public static class ReleaseConfig{public const string Origin="chrome-extension://YOUR_EXTENSION_ID/";}
