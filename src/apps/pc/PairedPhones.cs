/*
 * Lists remembered devices of one device class through the Windows Bluetooth API in bthprops.cpl
 * and opens a byte stream to one of them. Read walks remembered and authenticated devices without
 * starting a new inquiry. Open connects a Bth stream socket to the phone's address and the Service
 * GUID through a hand-built socket address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PptPointer {
 public static class PairedPhones {
  static readonly Guid Service=new Guid("00001101-0000-1000-8000-00805F9B34FB");
  const AddressFamily Bth=(AddressFamily)32;
  [StructLayout(LayoutKind.Sequential)] struct BLUETOOTH_DEVICE_SEARCH_PARAMS{ public int dwSize; public bool fReturnAuthenticated,fReturnRemembered,fReturnUnknown,fReturnConnected,fIssueInquiry; public byte cTimeoutMultiplier; public IntPtr hRadio; }
  [StructLayout(LayoutKind.Sequential)] struct SYSTEMTIME{ public ushort wYear,wMonth,wDayOfWeek,wDay,wHour,wMinute,wSecond,wMilliseconds; }
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct BLUETOOTH_DEVICE_INFO{ public int dwSize; public ulong Address; public uint ulClassofDevice; public bool fConnected,fRemembered,fAuthenticated; public SYSTEMTIME stLastSeen,stLastUsed; [MarshalAs(UnmanagedType.ByValTStr,SizeConst=248)] public string szName; }
  [DllImport("bthprops.cpl",SetLastError=true)] static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS search,ref BLUETOOTH_DEVICE_INFO info);
  [DllImport("bthprops.cpl",SetLastError=true)] static extern bool BluetoothFindNextDevice(IntPtr find,ref BLUETOOTH_DEVICE_INFO info);
  [DllImport("bthprops.cpl")] static extern bool BluetoothFindDeviceClose(IntPtr find);
  public static List<Phone> Read(){
   var found=new List<Phone>();
   var search=new BLUETOOTH_DEVICE_SEARCH_PARAMS{dwSize=Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_SEARCH_PARAMS)),fReturnAuthenticated=true,fReturnRemembered=true};
   var info=new BLUETOOTH_DEVICE_INFO{dwSize=Marshal.SizeOf(typeof(BLUETOOTH_DEVICE_INFO))};
   IntPtr find=BluetoothFindFirstDevice(ref search,ref info);
   // Error 259 returns the empty list; any other error throws.
   if(find==IntPtr.Zero){ int error=Marshal.GetLastWin32Error(); if(error==259) return found; throw new Win32Exception(error); }
   try{
    // Keeps devices whose class bits 8–12 equal 2: for example, 0x5A020C >> 8 is 0x5A02, and &
    // 0x1F gives 2. The loop stops when the next call fails, and only error 259 counts as a normal
    // end.
    do{ if(((info.ulClassofDevice>>8)&0x1F)==2) found.Add(new Phone(info.szName,info.Address)); }while(BluetoothFindNextDevice(find,ref info));
    int error=Marshal.GetLastWin32Error(); if(error!=259) throw new Win32Exception(error);
   }finally{ BluetoothFindDeviceClose(find); }
   return found;
  }
  public static Stream Open(Phone phone){
   var socket=new Socket(Bth,SocketType.Stream,(ProtocolType)3);
   // A failed connect closes the socket and rethrows; otherwise the NetworkStream owns the socket
   // and closes it when disposed.
   try{ socket.Connect(new BluetoothEndPoint(phone.Address)); }catch{ socket.Close();throw; }
   return new NetworkStream(socket,true);
  }
  sealed class BluetoothEndPoint:EndPoint{
   readonly ulong address;
   public BluetoothEndPoint(ulong address){ this.address=address; }
   public override AddressFamily AddressFamily{ get{ return Bth; } }
   public override SocketAddress Serialize(){
    // Bytes 0–1 hold the family set by the SocketAddress constructor, so copying starts at 2.
    // Bytes 2–9 take the address, 10–25 the GUID, and 26–29 stay zero.
    var bytes=new byte[30]; BitConverter.GetBytes(address).CopyTo(bytes,2); Service.ToByteArray().CopyTo(bytes,10);
    var socketAddress=new SocketAddress(Bth,30); for(int i=2;i<30;i++) socketAddress[i]=bytes[i];
    return socketAddress;
   }
  }
 }
}
