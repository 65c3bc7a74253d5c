// Stand-in for the Bluetooth radio and the phone (src/apps/pc/PairedPhones.cs) where Windows is missing: PPTPOINTER_PHONES lists the paired phones as port=name items split by ';' (unset: Bluetooth is off), and a phone is whatever listens on that TCP port of localhost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace PptPointer {
 public static class PairedPhones {
  public static List<Phone> Read(){
   string phones=Environment.GetEnvironmentVariable("PPTPOINTER_PHONES");
   if(phones==null) throw new InvalidOperationException("BLUETOOTH_OFF");
   var found=new List<Phone>();
   // No device-class filter here, unlike the Windows Read.
   foreach(string item in phones.Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)){ string[] pair=item.Split(new[]{'='},2); found.Add(new Phone(pair[1],ulong.Parse(pair[0]))); }
   return found;
  }
  public static Stream Open(Phone phone){ return new NetworkStream(new TcpClient("localhost",(int)phone.Address).Client,true); }
 }
}
