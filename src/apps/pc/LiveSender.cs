/*
 * Keeps the newest snapshot as a JSON string under a lock and streams it to a phone from the
 * thread Start launches, writing each new line once. Any failure reports Waiting, closes the
 * stream and retries after two seconds, until Dispose sets the flag and wakes the waiting thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PptPointer {
 public sealed class LiveSender:IDisposable {
  public event Action<string> Status;
  readonly object gate=new object();
  string line; Stream stream; volatile bool disposed;
  public void Update(Snapshot snapshot){ string json=new JavaScriptSerializer().Serialize(snapshot); lock(gate){ line=json;Monitor.PulseAll(gate); } }
  public void Start(Phone phone){ new Thread(delegate(){Run(phone);}){IsBackground=true}.Start(); }
  void Say(string value){ var handler=Status; if(handler!=null) handler(value); }
  void Run(Phone phone){
   while(!disposed){
    try{
     Say("Connecting");
     var opened=PairedPhones.Open(phone);
     lock(gate){ stream=opened; if(disposed) break; }
     Say("Connected");
     for(string sent=null;;){
      string next;
      // Strings compare by value, so identical JSON is not resent. After a reconnect, sent is null
      // again, so the current line goes out first.
      lock(gate){ while(!disposed && line==sent) Monitor.Wait(gate); if(disposed) break; next=line; }
      byte[] bytes=Encoding.UTF8.GetBytes(next+"\n"); opened.Write(bytes,0,bytes.Length); opened.Flush(); sent=next;
     }
    }catch(Exception){ Say("Waiting"); Close(); Thread.Sleep(2000); }
   }
   Close();
  }
  void Close(){ Stream open; lock(gate){ open=stream;stream=null; } if(open!=null) open.Dispose(); }
  public void Dispose(){ lock(gate){ disposed=true;Monitor.PulseAll(gate); } Close(); }
 }
}
