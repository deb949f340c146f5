/*
 * Opens an optical drive as a raw device, turns its table of contents into audio track entries,
 * and copies one track's sectors into a PCM WAV file. ReadTable and ParseTable produce DiscEntry
 * values whose path, first sector and end sector Extract needs later. Extract gives WriteWave a
 * read callback that sends overlapped device requests and handles the slow-read warning and
 * cancellation. WriteWave handles the header, batching, retries and silence filling. Each read
 * reports back an error number, where 0 means success and ShortRead marks an incomplete transfer.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace Velmevan.Media {
  static class AudioCd {
    /// <summary>
    /// ReadBatch is both the number of sectors per request and the byte size of the request block
    /// passed as input. ShortRead is negative so it cannot clash with a Win32 error number.
    /// </summary>
    const int SectorBytes=2352,ReadBatch=16,ShortRead=-1,IoPending=997,OperationAborted=995,ReadTimedOut=1460;
    const uint OverlappedIo=0x40000000;
    const int SlowReadMilliseconds=2000,RecoveryReadMilliseconds=5000;
    [DllImport("kernel32",SetLastError=true,CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("kernel32",SetLastError=true)]
    static extern bool DeviceIoControl(SafeFileHandle handle,uint code,byte[] input,int inputSize,byte[] output,int outputSize,out int returned,IntPtr overlapped);
    [DllImport("kernel32",SetLastError=true)]
    static extern bool DeviceIoControl(SafeFileHandle handle,uint code,IntPtr input,int inputSize,IntPtr output,int outputSize,out int returned,IntPtr overlapped);
    [DllImport("kernel32",SetLastError=true)]
    static extern bool CancelIoEx(SafeFileHandle handle,IntPtr overlapped);
    [DllImport("kernel32",SetLastError=true)]
    static extern bool GetOverlappedResult(SafeFileHandle handle,IntPtr overlapped,out int returned,bool wait);
    /// <summary>
    /// Any drive that is not optical is rejected before the device is touched. The device name is
    /// built from the first two characters of the root, so D:\Music opens \\.\D:.
    /// </summary>
    static SafeFileHandle Open(string drive,uint flags=0) {
      var root=Path.GetPathRoot(Path.GetFullPath(drive));
      if(new DriveInfo(root).DriveType!=DriveType.CDRom) throw new ArgumentException("Choose an optical drive for audio CD.");
      var h=CreateFile(@"\\.\"+root.Substring(0,2),0x80000000,3,IntPtr.Zero,3,flags,IntPtr.Zero);
      if(!h.IsInvalid) return h;
      // The error is read before Dispose so that releasing the handle cannot replace it.
      int code=Marshal.GetLastWin32Error();h.Dispose();
      throw new Win32Exception(code,"Cannot read this audio CD. Check the disc and drive permissions.");
    }
    public static List<DiscEntry> ReadTable(string drive) {
      using(var h=Open(drive)) {
        var buffer=new byte[804];int returned;
        if(!DeviceIoControl(h,0x24000,null,0,buffer,buffer.Length,out returned,IntPtr.Zero))
          throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot read the audio CD table of contents.");
        return ParseTable(buffer,returned,drive);
      }
    }
    internal static List<DiscEntry> ParseTable(byte[] buffer,int returned,string drive) {
      if(returned<12) throw new InvalidDataException("Incomplete audio CD table.");
      // Each track entry is 8 bytes after a 4-byte head, and a track ends where the next entry
      // starts. One entry past the last track is therefore required: first 1 and last 10 need
      // 4+11*8=92 bytes.
      int first=buffer[2],last=buffer[3],count=last-first+1;
      if(first<1||last>99||count<1||returned<4+(count+1)*8) throw new InvalidDataException("Invalid audio CD table.");
      var tracks=new List<DiscEntry>();
      for(int i=0;i<count;i++){
        int at=4+i*8,start=Sector(buffer,at),end=Sector(buffer,at+8);
        // Entries with the 4 bit set in their second byte are skipped, so track numbers may have
        // gaps. Only the remaining entries must have a positive range.
        if((buffer[at+1]&4)==0){
          if(end<=start||start<0) throw new InvalidDataException("Invalid audio track range.");
          // At 75 sectors per second, a 750-sector track lasts 10 seconds.
          tracks.Add(new DiscEntry{Name="Track "+buffer[at+2].ToString("00"),Path=drive,Track=buffer[at+2],FirstSector=start,EndSector=end,Duration=(end-start)/75.0});
        }
      }
      if(tracks.Count==0) throw new InvalidDataException("This disc has no audio CD tracks. Use DVD / data disc for media files.");
      return tracks;
    }
    /// <summary>
    /// Converts the minute, second and frame bytes at offsets 5 to 7 into a sector number. Minute
    /// 0, second 2, frame 0 gives (0*60+2)*75+0-150=0, so earlier addresses come out negative.
    /// </summary>
    static int Sector(byte[] table,int at) { return (table[at+5]*60+table[at+6])*75+table[at+7]-150; }
    /// <summary>
    /// Returns the number of sectors written as silence, skipped ones included. slowRead receives
    /// the sector whose read has taken longer than two seconds.
    /// </summary>
    public static int Extract(DiscEntry entry,string path,CancellationToken token,Action<double> progress,bool recover,int skipSectors,Action<int> slowRead) {
      using(var h=Open(entry.Path,OverlappedIo))
      using(var completed=new ManualResetEvent(false)) {
        var writer=new BinaryWriter(File.Create(path));
        var waits=new WaitHandle[]{completed,token.WaitHandle};
        // The request block is pinned once and rewritten for every read; reads run one after
        // another, and this shared block relies on that.
        var input=GCHandle.Alloc(new byte[ReadBatch],GCHandleType.Pinned);
        IntPtr overlapped=IntPtr.Zero;
        try {
          overlapped=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
          var args=input.AddrOfPinnedObject();
          Marshal.WriteInt32(args,12,2);
          return WriteWave(entry,writer,(sector,count,data)=>{
            // Sector 100 gives a byte offset of 204800. The event is reset before each request so
            // that an earlier completion cannot satisfy this wait.
            Marshal.WriteInt64(args,0,sector*2048L);Marshal.WriteInt32(args,8,count);completed.Reset();
            Marshal.StructureToPtr(new NativeOverlapped{EventHandle=completed.SafeWaitHandle.DangerousGetHandle()},overlapped,false);
            var buffer=GCHandle.Alloc(data,GCHandleType.Pinned);
            try{
              int size=count*SectorBytes,returned;
              if(DeviceIoControl(h,0x2403E,args,ReadBatch,buffer.AddrOfPinnedObject(),size,out returned,overlapped))
                return returned==size?0:ShortRead;
              int error=Marshal.GetLastWin32Error();
              if(error!=IoPending) return error;
              int signaled=-1;
              try{
                // WaitAny returns 0 when the read completes and 1 when the token is cancelled.
                signaled=WaitHandle.WaitAny(waits,SlowReadMilliseconds);
                if(signaled==WaitHandle.WaitTimeout){
                  if(slowRead!=null) slowRead(sector);
                  // After the warning, recovery mode waits 3 more seconds; otherwise it waits
                  // until completion or cancellation.
                  signaled=WaitHandle.WaitAny(waits,recover?RecoveryReadMilliseconds-SlowReadMilliseconds:Timeout.Infinite);
                }
              }finally{
                // Any outcome other than completion cancels the request. GetOverlappedResult then
                // waits for it to finish, so the pinned buffer and overlapped block are not
                // released while the driver may still write into them.
                if(signaled!=0) CancelIoEx(h,overlapped);
                error=GetOverlappedResult(h,overlapped,out returned,true)?0:Marshal.GetLastWin32Error();
              }
              token.ThrowIfCancellationRequested();
              // A request cancelled for taking too long becomes ReadTimedOut, which CanRetrySector
              // accepts.
              if(signaled==WaitHandle.WaitTimeout&&error==OperationAborted) return ReadTimedOut;
              return error==0&&returned!=size?ShortRead:error;
            }finally{buffer.Free();}
          },token,progress,recover,skipSectors);
        }finally{
          if(overlapped!=IntPtr.Zero) Marshal.FreeHGlobal(overlapped);
          input.Free();writer.Dispose();
        }
      }
    }
    /// <summary>
    /// The errors listed here lead to single-sector retries, and in recovery mode to silence,
    /// instead of stopping at once.
    /// </summary>
    static bool CanRetrySector(int error) {
      switch(error) {
        case 23:case 27:case 30:case 1117:case ShortRead:case ReadTimedOut: return true;
        default: return false;
      }
    }
    static IOException ReadError(int sector,int error) {
      string reason=error==ShortRead?"Drive returned incomplete audio":"Windows "+error+": "+new Win32Exception(error).Message.TrimEnd('.');
      string action=CanRetrySector(error)?" Clean the disc or select Recover unreadable audio and retry.":" Check the disc and drive and retry.";
      return new IOException("Could not read audio CD sector "+sector+". "+reason+"."+action);
    }
    internal static int WriteWave(DiscEntry entry,BinaryWriter writer,Func<int,int,byte[],int> read,CancellationToken token,Action<double> progress,bool recover,int skipSectors=0) {
      int sectors=entry.EndSector-entry.FirstSector;
      long bytes=sectors*(long)SectorBytes;
      // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the data. One
      // sector gives 2352+36=2388.
      writer.Write(Encoding.ASCII.GetBytes("RIFF"));writer.Write((uint)(bytes+36));
      writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));writer.Write(16);
      // PCM, stereo, 44100 Hz, 16-bit: 44100*4=176400 bytes per second with 4-byte frames, which
      // matches one 2352-byte sector per 1/75 second.
      writer.Write((short)1);writer.Write((short)2);writer.Write(44100);writer.Write(176400);writer.Write((short)4);writer.Write((short)16);
      writer.Write(Encoding.ASCII.GetBytes("data"));writer.Write((uint)bytes);
      var buffer=new byte[ReadBatch*SectorBytes];
      // Skipped sectors are written from the still-zeroed buffer as silence and counted as lost.
      for(int remaining=skipSectors;remaining>0;){
        token.ThrowIfCancellationRequested();
        int n=Math.Min(ReadBatch,remaining);
        writer.Write(buffer,0,n*SectorBytes);remaining-=n;
      }
      if(skipSectors>0&&progress!=null) progress((double)skipSectors/sectors);
      int lost=skipSectors,sector=entry.FirstSector+skipSectors;
      while(sector<entry.EndSector){
        token.ThrowIfCancellationRequested();
        int count=Math.Min(ReadBatch,entry.EndSector-sector),end=sector+count;
        int error=read(sector,count,buffer);
        if(error==0){
          writer.Write(buffer,0,count*SectorBytes);sector=end;
          if(progress!=null) progress((double)(sector-entry.FirstSector)/sectors);
          continue;
        }
        if(!CanRetrySector(error)) throw ReadError(sector,error);
        // After a failed batch, sectors are read one at a time up to the end of the batch.
        while(sector<end){
          // Without recovery, each sector gets up to three reads; with recovery, only one. For a
          // one-sector batch, the failed batch read counts as the first try, so recovery mode does
          // not read it again. Success or a non-retryable error ends the tries early.
          for(int tries=count==1?1:0;tries<(recover?1:3);tries++){
            token.ThrowIfCancellationRequested();
            error=read(sector,1,buffer);
            if(!CanRetrySector(error)) break;
          }
          if(error!=0){
            if(!recover||!CanRetrySector(error)) throw ReadError(sector,error);
            Array.Clear(buffer,0,SectorBytes);lost++;
          }
          writer.Write(buffer,0,SectorBytes);sector++;
          if(progress!=null) progress((double)(sector-entry.FirstSector)/sectors);
          // After a silenced sector, the outer loop resumes batch reads from the next sector.
          if(error!=0) break;
        }
      }
      token.ThrowIfCancellationRequested();
      // A track with nothing recovered, including one that was fully skipped, fails instead of
      // producing a silent file.
      if(lost==sectors) throw new IOException("The drive could not recover any audio from this track. Try another optical drive.");
      return lost;
    }
  }
}
