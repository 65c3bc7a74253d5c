/*
 * A Windows Forms window lets the user pick a paired phone and an open PowerPoint presentation,
 * then keeps sending the presentation's polled state to that phone. RefreshLists fills both
 * drop-downs from PairedPhones and the PowerPointReader. ToggleConnection selects the deck in the
 * reader, creates a LiveSender, sends it a first poll and starts a 300 ms timer that forwards each
 * later poll to the sender. Stop tears down the timer, sender and reader and unlocks the pickers;
 * closing the form calls it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PptPointer {
 public sealed class ConnectionForm:Form {
  readonly ComboBox phones=new ComboBox(),decks=new ComboBox();
  readonly Label status=new Label();
  readonly Button connect=new Button(),refresh=new Button();
  readonly PowerPointReader reader=new PowerPointReader();
  readonly Timer poll=new Timer();
  LiveSender sender;
  /// <summary>
  /// Picks the Korean or English text through PcText.Get; every visible string in the window goes
  /// through this helper.
  /// </summary>
  static string W(string ko,string en){ return PcText.Get(ko,en); }
  public ConnectionForm(){
   Text=W("PPT Pointer · PC 연결","PPT Pointer · PC connection"); ClientSize=new Size(500,425);MinimumSize=new Size(460,440);StartPosition=FormStartPosition.CenterScreen;
   BackColor=PcTheme.Background;ForeColor=PcTheme.Text;Font=new Font(SystemFonts.MessageBoxFont.FontFamily,10);
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=9,AutoScroll=true}; Controls.Add(layout);
   layout.Controls.Add(new Label{Text=W("발표 노트를 폰으로","Speaker notes on your phone"),AutoSize=true,Font=new Font(Font,FontStyle.Bold),Margin=new Padding(0,0,0,14)});
   layout.Controls.Add(new Label{Text=W("연결할 휴대폰","Phone to connect"),AutoSize=true});
   phones.DropDownStyle=ComboBoxStyle.DropDownList;phones.Dock=DockStyle.Top;layout.Controls.Add(phones);
   layout.Controls.Add(new Label{Text=W("전송할 PowerPoint 발표","PowerPoint presentation to share"),AutoSize=true,Margin=new Padding(0,12,0,0)});
   decks.DropDownStyle=ComboBoxStyle.DropDownList;decks.Dock=DockStyle.Top;layout.Controls.Add(decks);
   status.AutoSize=true;status.MaximumSize=new Size(440,0);status.Margin=new Padding(0,16,0,8);layout.Controls.Add(status);
   var row=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill};
   connect.Text=W("연결","Connect");connect.AutoSize=true;connect.BackColor=PcTheme.Primary;connect.ForeColor=PcTheme.OnPrimary;connect.FlatStyle=FlatStyle.Flat;
   refresh.Text=W("목록 새로고침","Refresh lists");refresh.AutoSize=true;row.Controls.Add(connect);row.Controls.Add(refresh);layout.Controls.Add(row);
   layout.Controls.Add(new Label{Text=W("폰에서 ‘PC 자동’을 선택하세요.\n선택한 발표의 현재 노트만 Bluetooth로 전송합니다.\n창을 닫으면 연결이 끝납니다. 설치·로그인·클라우드 전송이 없습니다.","Choose PC live on the phone. Only the current notes from your selected presentation are sent over Bluetooth. Close this window to stop. No installation, login or cloud upload."),AutoSize=true,MaximumSize=new Size(440,0),ForeColor=PcTheme.Muted,Margin=new Padding(0,16,0,0)});
   refresh.Click+=delegate{RefreshLists();};connect.Click+=delegate{ToggleConnection();};
   // Ticks do nothing until a sender exists. Each poll result is forwarded even when its kind is
   // "unavailable", and that kind also puts a warning in the status label. At 300 ms this polls
   // about three times a second.
   poll.Interval=300; poll.Tick+=delegate{ if(sender!=null){ var s=reader.Poll(); sender.Update(s); if(s.kind=="unavailable") status.Text=W("선택한 발표를 읽지 못했습니다. 발표가 열려 있는지 확인하세요.","Cannot read the selected presentation. Check that it is still open.");} };
   // Closing the window ends any connection, then disposes the reader and the timer.
   Shown+=delegate{RefreshLists();};FormClosed+=delegate{Stop();reader.Dispose();poll.Dispose();};
  }
  void RefreshLists(){
   phones.Items.Clear();decks.Items.Clear();
   // If reading paired phones throws, the method returns before filling the deck list, so both
   // lists stay empty.
   try{ foreach(Phone p in PairedPhones.Read()) phones.Items.Add(p); }catch(Exception){ status.Text=W("Bluetooth를 켜고 휴대폰을 먼저 페어링하세요.","Turn on Bluetooth and pair your phone first.");return; }
   try{ foreach(OpenDeck d in reader.List()) decks.Items.Add(d);
    // With no phones the Bluetooth hint wins, even when decks were also not found.
    status.Text=phones.Items.Count==0?W("Bluetooth를 켜고 휴대폰을 먼저 페어링하세요.","Turn on Bluetooth and pair your phone first."):decks.Items.Count==0?W("PowerPoint에서 발표 파일을 먼저 열어 주세요.","Open your presentation in PowerPoint first."):W("폰과 발표 파일을 선택한 뒤 연결하세요.","Select your phone and presentation, then connect.");
   }catch(Exception){ status.Text=W("PowerPoint에서 발표 파일을 먼저 열어 주세요.","Open your presentation in PowerPoint first."); }
  }
  void ToggleConnection(){
   // A click while connected acts as Disconnect, and the lists are reloaded.
   if(sender!=null){ Stop();RefreshLists();status.Text=W("연결을 종료했습니다.","Connection stopped.");return; }
   var phone=phones.SelectedItem as Phone; var deck=decks.SelectedItem as OpenDeck;
   if(phone==null || deck==null){ status.Text=W("페어링한 휴대폰과 열린 발표 파일을 선택하세요.","Select a paired phone and an open presentation.");return; }
   // The deck is selected before the first Poll below, so that poll reads the chosen presentation.
   reader.Select(deck);
   sender=new LiveSender();
   // Captures this sender so its status events are ignored once Stop or a new connection replaces
   // the field.
   var active=sender;
   active.Status+=delegate(string value){ Action update=delegate{ if(!ReferenceEquals(sender,active)) return; status.Text=value=="Connected"?W("연결됨 · PC에서 발표를 시작하면 자동으로 따라갑니다.","Connected. Start the slide show on your PC to follow it."):value=="Connecting"?W("휴대폰에 연결 중…","Connecting to your phone…"):W("연결 대기 · 폰의 ‘PC 자동’ 화면과 Bluetooth를 확인하세요.","Waiting. Check PC live on the phone and Bluetooth.");};
    // Marshals the label change onto the form's thread. It is skipped when the form is disposed or
    // has no handle, and InvalidOperationException from BeginInvoke is swallowed.
    if(!IsDisposed && IsHandleCreated){try{BeginInvoke(update);}catch(InvalidOperationException){}}};
   // Gives the sender a first state before Start without waiting for the first timer tick.
   sender.Update(reader.Poll());
   sender.Start(phone);
   poll.Start();connect.Text=W("연결 중지","Disconnect");
   // The pickers and refresh stay locked while a sender exists.
   phones.Enabled=decks.Enabled=refresh.Enabled=false;
  }
  /// <summary>
  /// Works when no sender exists, because only the null check guards Dispose.
  /// </summary>
  void Stop(){ poll.Stop();if(sender!=null)sender.Dispose();sender=null;connect.Text=W("연결","Connect");phones.Enabled=decks.Enabled=refresh.Enabled=true;reader.Dispose(); }
 }
 static class Program{
  /// <summary>
  /// Windows Forms needs the single-threaded apartment on the UI thread.
  /// </summary>
  [STAThread] static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new ConnectionForm());}
 }
}
