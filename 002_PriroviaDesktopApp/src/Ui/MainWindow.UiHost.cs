/*
 * Implements the window's side of the IUiHost contract: prompts, toasts, clipboard, save dialogs,
 * external links, legal documents and the plans window. Most of these forward to the prompts
 * object or to model.Services. It also holds the small layout builders (Scroll, PageHead, Page,
 * List, Row, NavRow) that page builders compose, and the Devices page built from them. Pages read
 * model state once, when they are built. The plans window stays live by subscribing to
 * Plans.Changed while it is open, and OnClosed tears down timers, subscriptions, child windows and
 * the model.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Runtime.InteropServices;using System.Text;using System.Threading.Tasks;using System.Windows;using System.Windows.Automation;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using System.Windows.Interop;using System.Windows.Media;using System.Windows.Media.Effects;using System.Windows.Shapes;using Prirovia.Desktop.Ui;using Prirovia.Desktop.Ui.Contracts;using Prirovia.Desktop.Ui.QrLogin;using Prirovia.Desktop.Ui.ViewModels;
namespace Prirovia.Desktop.App.Ui;
public sealed partial class MainWindow:Window,IUiHost,ITerminalPanelSurface{
 /// <summary>
 /// Enabling creates the robot only when the current page shows it. Any other call, including
 /// enabling on a page without the robot, disposes the existing view and removes it from workspace,
 /// leaving robot null.
 /// </summary>
 public void SetRobotEnabled(bool enabled){
  if(enabled&&RobotPageVisible){EnsureRobot();return;}
  if(robot is {}view){view.Dispose();workspace.Children.Remove(view);robot=null;}
 }
 public Task<bool> ConfirmAsync(ConfirmOptions options,Func<Action<string>,Task<string>>onConfirm=null)=>prompts.ConfirmAsync(options,onConfirm);
 public Task<bool> SheetAsync(ConfirmOptions options,Func<Action<SheetStep>,Task<SheetStep>>onConfirm,System.Threading.CancellationToken dismiss=default)=>prompts.SheetAsync(options,onConfirm,dismiss);
 public Task<IReadOnlyList<string>>FormAsync(FormOptions options)=>prompts.FormAsync(options);
 public void Toast(string text)=>prompts.Toast(text);
 /// <summary>
 /// Clipboard.SetText throws COMException when the clipboard cannot be opened; that failure becomes
 /// a toast instead of propagating to the caller.
 /// </summary>
 public void CopyText(string text){try{Clipboard.SetText(text);}catch(COMException){prompts.Toast(UiL10n.Text("clipboard.copy_failed"));}}
 public void OpenPlans(){
  // The refresh task is not awaited, so the window opens at once with the plan data already held.
  model.RefreshPlansAsync();
  // Only one plans window exists; a repeat call restores it from minimized and focuses it instead
  // of opening another.
  if(plans is {}open){if(open.WindowState==WindowState.Minimized)open.WindowState=WindowState.Normal;open.Activate();return;}
  // The window receives prebuilt pages, a purchase callback and a clock. Owner ties it to this
  // window so it stays above it.
  plans=new(PlansPages.Build(model.Services.Plans.Plan,model.Services.Now),(action,productId,channel)=>model.Services.Plans.PurchaseAsync(action,productId,channel),()=>model.Services.Now){Owner=this};
  model.Services.Plans.Changed+=OnPlansChanged;
  // Unsubscribing on close stops the service from updating a closed window, and clearing plans
  // lets the next OpenPlans build a fresh one.
  plans.Closed+=(_,_)=>{model.Services.Plans.Changed-=OnPlansChanged;plans=null;};
  plans.Show();
 }
 /// <summary>
 /// Rebuilds the whole page set from the current plan and time instead of patching the open pages.
 /// </summary>
 void OnPlansChanged(object sender,System.EventArgs e)=>plans?.Update(PlansPages.Build(model.Services.Plans.Plan,model.Services.Now));
 public Task<bool> VerifyPhoneAsync(PhoneVerificationViewModel sheet)=>prompts.VerifyPhoneAsync(sheet);
 public Task<string> ChooseSavePathAsync(SaveFileRequest request){
  // The filter takes the form "Name|*.a;*.b"; for example, FilterName "Text" with extensions txt
  // and log gives "Text|*.txt;*.log" and DefaultExt "txt". An empty extension list leaves
  // DefaultExt as "".
  var dialog=new Microsoft.Win32.SaveFileDialog{Title=request.Title,FileName=request.DefaultName,Filter=request.FilterName+"|"+string.Join(";",request.Extensions.Select(extension=>"*."+extension)),DefaultExt=request.Extensions.FirstOrDefault()??"",AddExtension=true,OverwritePrompt=true};
  // The dialog is modal and the returned task is already complete. ShowDialog returns bool?, so
  // only true yields a path; cancelling gives null.
  return Task.FromResult(dialog.ShowDialog(this)==true?dialog.FileName:null);
 }
 public void OpenExternal(string url){
  // A refused URL throws instead of being ignored, so callers see the refusal. UseShellExecute
  // hands the URL to the shell's default handler.
  if(!UiPresentation.ExternalUrlAllowed(url))throw new InvalidOperationException("external-url-refused");
  // Process.Start can return null, hence the ?.; the process object is disposed at once because
  // nothing tracks it.
  var process=new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true};System.Diagnostics.Process.Start(process)?.Dispose();
 }
 /// <summary>
 /// A link that maps to no known document kind does nothing.
 /// </summary>
 public void OpenLegal(string document){if(LegalDocuments.KindFromAboutLink(document) is {} kind)LegalReaderWindow.Open(this,kind);}
 void OnClosed(object sender,EventArgs e){
  // Timers are stopped and handlers detached before model.Dispose, so no tick or change event
  // reaches disposed state. SetRobotEnabled(false) disposes the robot view.
  FlushPlacement();secondTimer.Stop();presenceTimer.Stop();loginTimer?.Stop();model.Changed-=OnModelChanged;DisplayLanguage.Changed-=OnLanguageChanged;terminalModel?.Dispose();plans?.Close();SetRobotEnabled(false);model.Dispose();pageHost.Content=null;
 }
 ScrollViewer Scroll(UIElement content,bool settings=false){
  // Each call overwrites pageScroll and pageScrollContent, so those fields always refer to the
  // most recently built page.
  pageScrollContent=new Border{Padding=new Thickness(12,4,12,ScrollBottom),Child=content};
  // The vertical bar is forced visible while bottom cards are shown, and Auto otherwise.
  // Horizontal scrolling is off so content is laid out to the viewport width. The settings flag
  // selects SettingsFont.
  var scroll=pageScroll=new ScrollViewer{Content=pageScrollContent,
   // Bottom leaves room for the fixed robot; Settings has no robot, so it scrolls to its real end.
   Margin=new Thickness(0,0,0,RobotPageVisible&&model.Services.Settings.ReadRobotEnabled()?112:0),
   VerticalScrollBarVisibility=BottomCardsShown?ScrollBarVisibility.Visible:ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Focusable=false,FontFamily=settings?UiKit.F("SettingsFont"):UiKit.F("UiFont")};
  return scroll;
 }
 Border PageHead(string title,UIElement trailing=null){
  var back=UiKit.IconButton(UiKit.Icon("m15 6-6 6 6 6",20,"Text",1.6),UiL10n.Text("common.back_escape"),model.Back,TitlebarHeight,"Raised","Muted");
  var label=UiKit.Text(title,16,"Text",1.3);label.Margin=new Thickness(6,0,0,0);
  // A trailing element adds a third Auto column at the right edge; otherwise the title fills the
  // remaining width.
  var row=trailing==null?UiKit.Columns([UiKit.Auto,UiKit.Star],back,label):UiKit.Columns([UiKit.Auto,UiKit.Star,UiKit.Auto],back,label,trailing);
  return new Border{Height=48,Padding=new Thickness(6,0,12,0),BorderBrush=UiKit.B("Border"),BorderThickness=new Thickness(0,0,0,1),Child=row};
 }
 /// <summary>
 /// LastChildFill gives the body all the space below the head.
 /// </summary>
 static DockPanel Page(UIElement head,UIElement body){var d=new DockPanel{LastChildFill=true};DockPanel.SetDock(head,Dock.Top);d.Children.Add(head);d.Children.Add(body);return d;}
 static TextBlock SectionLabel(string text){var block=UiKit.Text(text,12,"Subtle");block.Margin=new Thickness(6,14,6,6);return block;}
 static Border List(params UIElement[] rows){
  var stack=new StackPanel();
  // OfType drops null entries, so callers can pass null for optional rows. Dividers go only
  // between rows: (a, null, b) gives a, divider, b.
  foreach(var row in rows.OfType<UIElement>()){if(stack.Children.Count>0)stack.Children.Add(UiKit.Divider());stack.Children.Add(row);}
  var card=UiKit.Card(stack,14,"Surface","BorderStrong");card.Margin=new Thickness(0,0,0,12);UiKit.RoundClip(stack,13);return card;
 }
 static Grid Row(string title,string detail,params UIElement[] trailing){
  var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
  text.Children.Add(UiKit.Text(title,14,"Text",1.4));
  if(detail!=null)text.Children.Add(UiKit.Text(detail,12,"Muted",1.4));
  var right=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
  // Every trailing FrameworkElement after the first gets an 8-pixel left gap, which replaces any
  // margin it already had.
  foreach(var item in trailing){if(right.Children.Count>0&&item is FrameworkElement gap)gap.Margin=new Thickness(8,0,0,0);right.Children.Add(item);}
  var row=UiKit.Columns([UiKit.Star,UiKit.Auto],text,right);row.MinHeight=34;row.Margin=new Thickness(14,8,12,8);
  right.Margin=new Thickness(12,0,0,0);return row;
 }
 // The whole row is one control: a Button over its Grid.
 static Button NavRow(string title,string detail,Action click){
  var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
  text.Children.Add(UiKit.Text(title,14,"Text",1.4));
  if(detail!=null)text.Children.Add(UiKit.Text(detail,12,"Muted",1.4));
  var row=UiKit.Columns([UiKit.Star,UiKit.Auto],text,UiKit.Text("›",14,"Subtle"));
  // MinHeight and Padding reach the chrome through RowTemplate's Padding binding.
  var button=new Button{Content=row,Template=RowTemplate(),MinHeight=46,Padding=new Thickness(14,8,12,8),
   HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,Cursor=Cursors.Hand,FocusVisualStyle=null};
  button.Click+=(_,_)=>click();return button;
 }
 // What NavRow needs from a stock button: chrome that stays put, the hover taken from Hover.
 internal static ControlTemplate RowTemplate(){
  // The template is built once, cached in the static rowTemplate, and shared by every NavRow.
  if(rowTemplate is not null)return rowTemplate;
  var factory=new FrameworkElementFactory(typeof(Border),"Chrome");
  // Alpha zero rather than null: unpainted, a window-wide NavRow catches clicks no paint pays for.
  factory.SetValue(Border.BackgroundProperty,Brushes.Transparent);
  // Binds the chrome's padding to the button's own Padding, so NavRow's Padding insets the
  // content.
  factory.SetBinding(Border.PaddingProperty,new System.Windows.Data.Binding("Padding"){RelativeSource=System.Windows.Data.RelativeSource.TemplatedParent});
  var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
  presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Stretch);
  presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
  factory.AppendChild(presenter);
  var template=new ControlTemplate(typeof(Button)){VisualTree=factory};
  var hover=new Trigger{Property=IsMouseOverProperty,Value=true};
  // The setter targets the element named "Chrome", replacing Transparent only while the pointer is
  // over the button.
  hover.Setters.Add(new Setter(Border.BackgroundProperty,UiKit.B("Hover"),"Chrome"));
  // Sealing makes the template immutable, which lets all buttons share it.
  template.Triggers.Add(hover);template.Seal();
  return rowTemplate=template;
 }
 /// <summary>
 /// Any tone other than the three listed, including new ones, falls back to Muted.
 /// </summary>
 static Brush ToneBrush(UiTone tone)=>tone switch{UiTone.Ready=>UiKit.B("Accent"),UiTone.Attention=>UiKit.B("Warning"),UiTone.Blocked=>UiKit.B("Danger"),_=>UiKit.B("Muted")};
 UIElement BuildDevicesPage(){
  // In the welcome state the Devices page is replaced entirely.
  if(model.Welcome)return BuildWelcomePage();
  var header=UiKit.Text(UiL10n.Text("navigation.devices"),20,"Text",1.3);
  var refresh=UiKit.IconButton(UiKit.Icon("M20 12a8 8 0 1 1-2.3-5.7M20 4v5h-5",20,null,1.6),UiL10n.Text("devices.refresh_f5"),()=>model.RefreshAsync(),MainWindow.TitlebarHeight,"Raised","Muted");
  // After the device is removed there is no list to refresh, so the button is hidden.
  refresh.Visibility=model.DeviceRemoved?Visibility.Collapsed:Visibility.Visible;
  var head=new Border{Height=52,Padding=new Thickness(16,0,12,0),Child=UiKit.Columns([UiKit.Star,UiKit.Auto],header,refresh)};
  var page=new StackPanel();
  // A removed device shows only the notice. Otherwise the page shows, in order: the local card,
  // other devices, an empty state, an inline status and the phone card.
  if(model.DeviceRemoved)page.Children.Add(BuildRemovedNotice()); else{
   page.Children.Add(BuildLocalCard());
   var users=model.DeviceRows;
   // The other-computers header and count appear only when signed in.
   if(model.SignedIn){var sub=UiKit.Columns([UiKit.Star,UiKit.Auto],UiKit.Text(UiL10n.Text("devices.other_computers"),12,"Subtle"),UiKit.Text(model.DeviceCount,12,"Subtle"));sub.Margin=new Thickness(4,6,4,8);page.Children.Add(sub);}
   foreach(var device in users){var card=BuildDeviceRow(device);card.Margin=new Thickness(0,0,0,8);page.Children.Add(card);}
   // The empty state appears only when there are no device rows.
   if(users.Count==0)page.Children.Add(BuildEmptyState(model.EmptyState));
   if(model.InlineStatus is {}status){var note=UiKit.Text(status,12,"Warning");note.TextWrapping=TextWrapping.Wrap;note.TextTrimming=TextTrimming.None;note.Margin=new Thickness(4,8,4,0);page.Children.Add(note);}
   if(model.PhoneAppCardVisible)page.Children.Add(BuildPhoneAppCard());
  }
  // A removed and signed-out device also gets an empty state with only its third text set.
  if(model.DeviceRemoved&&!model.SignedIn)page.Children.Add(BuildEmptyState((string.Empty,string.Empty,UiL10n.Text("login.title"))));
  return Page(head,Scroll(page));
 }
 UIElement BuildPhoneAppCard(){
  // The QR code encodes the fixed store link at medium error correction.
  const string storeLink="https://phoneapp.example/download/?from=desktop-qr";var code=QrCode.EncodeText(storeLink,QrEcc.Medium);
  var qr=QrModules(code,80);AutomationProperties.SetName(qr,UiL10n.Text("home.phone_card.title"));
  // A white tile regardless of theme keeps dark modules on a light ground for scanning.
  var tile=new Border{Width=CaptionInset,Height=CaptionInset,CornerRadius=new CornerRadius(8),
   Background=UiKit.Hex("#FFFFFF"),Child=qr,VerticalAlignment=VerticalAlignment.Center};
  var title=UiKit.Text(UiL10n.Text("home.phone_card.title"),15,"Text",1.35);title.TextWrapping=TextWrapping.Wrap;
  var body=UiKit.Text(UiL10n.Text("home.phone_card.body"),12.5,"Muted",1.45);body.TextWrapping=TextWrapping.Wrap;body.Margin=new Thickness(0,4,0,0);
  var linkLabel=UiKit.Text("phoneapp.example/download",12,"Accent",1.4);linkLabel.Margin=new Thickness(0,6,0,0);
  var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(14,0,4,0)};
  text.Children.Add(title);text.Children.Add(body);text.Children.Add(linkLabel);
  var close=UiKit.IconButton(UiKit.Icon("M18 6L6 18M6 6l12 12",14,"Subtle",1.8),UiL10n.Text("common.close"),model.DismissPhoneAppCard,28,"Selected","Subtle");
  AutomationProperties.SetName(close,UiL10n.Text("common.close"));close.VerticalAlignment=VerticalAlignment.Top;close.Margin=new Thickness(0,-4,-4,0);
  var inner=UiKit.Columns([UiKit.Auto,UiKit.Star,UiKit.Auto],tile,text,close);
  var card=UiKit.Card(inner,14,"Surface","BorderStrong",new Thickness(14));card.Margin=new Thickness(0,12,0,8);
  return card;
 }
 /// <summary>
 /// The notice is text and an icon only; it adds no buttons.
 /// </summary>
 UIElement BuildRemovedNotice(){
  var stack=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Margin=new Thickness(12,32,12,8)};
  var icon=UiKit.IconTile("M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4M10 8.5l4 4m0-4-4 4",40,"Subtle");
  icon.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;stack.Children.Add(icon);
  var title=UiKit.Text(UiL10n.Text("devices.removed"),17,"Text");title.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
  title.Margin=new Thickness(0,12,0,8);stack.Children.Add(title);
  var hint=UiKit.Text(UiL10n.Text("devices.removed_hint"),13,"Muted");hint.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;stack.Children.Add(hint);
  var signIn=UiKit.Text(UiL10n.Text("devices.sign_in_again"),12,"Subtle");signIn.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;signIn.Margin=new Thickness(0,6,0,0);
  stack.Children.Add(signIn);
  return stack;
 }
}
