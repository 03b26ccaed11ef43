/*
 * Downloads a file as count byte-range parts stored beside the destination as .partN files,
 * resuming any part that already holds bytes, then joins and hashes them into the final file.
 * StartSelected tries a certificate-pinned private URL with short retries, asks for approval, and
 * then runs Start against the VPS URL. Both paths share Fetch, so a part left incomplete by one
 * server is continued from its current length by the other.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static class DravilioTransfer
{
 public static void InitializeNetwork(){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;}
 /// <summary>
 /// Missing part files count as zero, so parts of 400 and 250 bytes with a third absent give 650
 /// resumable bytes.
 /// </summary>
 public static long Completed(string destination,int count){long sum=0;for(int i=0;i<count;i++){var part=destination+".part"+i;if(File.Exists(part))sum+=new FileInfo(part).Length;}return sum;}
 public static Task Start(string url,string destination,long size,int count){return Start(url,destination,size,count,CancellationToken.None);}
 public static Task Start(string url,string destination,long size,int count,CancellationToken cancel)
 {
  InitializeNetwork();ServicePointManager.DefaultConnectionLimit=Math.Max(8,count);Task[] tasks=new Task[count];
  // Integer division splits the range: size 10 and count 3 give parts 0-2, 3-5 and 6-9, the last
  // absorbing the remainder.
  for(int p=0;p<count;p++){int part=p;long start=size*p/count;long end=size*(p+1)/count-1;tasks[p]=Task.Run(delegate{Fetch(url,destination+".part"+part,start,end,cancel);},cancel);}
  return Task.WhenAll(tasks);
 }
 public static void PinCertificate(HttpWebRequest request,string expected){
  // The pin must be exactly 64 lowercase hex characters, the form the callback below produces, so
  // a malformed pin fails before any connection.
  if(!Regex.IsMatch(expected??"","^[a-f0-9]{64}$"))throw new IOException("Invalid private server certificate pin.");
  InitializeNetwork();
  request.ServerCertificateValidationCallback=delegate(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors){
   if(certificate==null)return false;
   // The connection is accepted only when the SHA-256 of the certificate's raw data equals the
   // pin; the result depends on nothing else.
   using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-","").ToLowerInvariant()==expected;
  };
 }
 public static async Task StartSelected(bool vpsOnly,Func<string> privateUrl,string fallback,string pin,string destination,long size,int count,CancellationToken cancel,Func<CancellationToken,Task<bool>> approveBackup,Action<string> reportSource)
 {
  InitializeNetwork();ServicePointManager.DefaultConnectionLimit=Math.Max(8,count);
  if(!vpsOnly)
  {
   cancel.ThrowIfCancellationRequested();
   reportSource("Checking private server");
   string primary=privateUrl();
   if(primary!=null)
   {
    reportSource("Private server");
    using(var linked=CancellationTokenSource.CreateLinkedTokenSource(cancel))
    {
     Task[] tasks=new Task[count];
     // A part failing with IOException cancels the linked source so the other parts stop early;
     // the private server gets 2 attempts with 8-second timeouts.
     for(int p=0;p<count;p++){int part=p;long start=size*p/count;long end=size*(p+1)/count-1;tasks[p]=Task.Run(delegate{try{Fetch(primary,destination+".part"+part,start,end,linked.Token,pin,2,8000);}catch(IOException){linked.Cancel();throw;}},linked.Token);}
     // An IOException from any part ends the private attempt and leads to the approval step,
     // unless the caller's own token was cancelled.
     try{await Task.WhenAll(tasks).ConfigureAwait(false);return;}catch(IOException){cancel.ThrowIfCancellationRequested();}
    }
   }
   cancel.ThrowIfCancellationRequested();
   reportSource("Waiting for VPS approval");
   // Declining, or having no approval callback, ends with OperationCanceledException and leaves
   // part files for a later resume.
   if(approveBackup==null||!await approveBackup(cancel).ConfigureAwait(false))throw new OperationCanceledException("VPS backup declined; downloaded parts are saved.");
   cancel.ThrowIfCancellationRequested();
  }
  reportSource("VPS · Downloads may take a long time");
  await Start(fallback,destination,size,count,cancel).ConfigureAwait(false);
 }
 static void Fetch(string url,string file,long start,long end,CancellationToken cancel,string pin=null,int attempts=6,int timeout=60000)
 {
  for(int attempt=0;attempt<attempts;attempt++)
  {
   cancel.ThrowIfCancellationRequested();bool exists=File.Exists(file);long done=exists?new FileInfo(file).Length:0;
   // This check sits outside the try, so an oversized cached part fails at once without retrying.
   if(done>end-start+1)throw new IOException("A cached download part has an invalid length.");
   if(done==end-start+1)return;
   try
   {
    var request=(HttpWebRequest)WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=timeout;request.ReadWriteTimeout=timeout;if(pin!=null)PinCertificate(request,pin);request.AddRange(start+done,end);
    using(var registration=cancel.Register(request.Abort))using(var response=(HttpWebResponse)request.GetResponse()){
    // The server must echo the exact range: start 1000, done 200, end 1999 requests 1200-1999 and
    // expects a Content-Range beginning bytes 1200-1999/.
    string expectedRange="bytes "+(start+done)+"-"+end+"/";
    if(response.StatusCode!=HttpStatusCode.PartialContent||!(response.Headers["Content-Range"]??"").StartsWith(expectedRange))throw new IOException("Server did not honor the requested download range.");
    // Bytes are appended, so an interrupted read leaves a valid prefix that the next attempt
    // resumes from.
    using(Stream source=response.GetResponseStream())using(FileStream target=new FileStream(file,FileMode.Append,FileAccess.Write,FileShare.Read)){byte[] buffer=new byte[1048576];long left=end-start+1-done;while(left>0){cancel.ThrowIfCancellationRequested();int read=source.Read(buffer,0,(int)Math.Min(buffer.Length,left));if(read==0)throw new IOException("Transfer interrupted.");target.Write(buffer,0,read);left-=read;} }}
    return;
   }
   catch(Exception)
   {
    cancel.ThrowIfCancellationRequested();
    if(attempt==attempts-1)throw new IOException("Download interrupted. Reopen SydaLio to resume; no completed parts were lost.");
    // The wait grows by a second per attempt (1 s, 2 s, ...) and ends early with cancellation if
    // the token fires.
    if(cancel.WaitHandle.WaitOne(1000*(attempt+1)))cancel.ThrowIfCancellationRequested();
   }
  }
 }
 public static void Finish(string destination,long size,int count,string expected){Finish(destination,size,count,expected,CancellationToken.None,null);}
 public static void Finish(string destination,long size,int count,string expected,CancellationToken cancel,Action<long> progress)
 {
  string temporary=destination+".assembling";
  string hash;
  using(var output=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){
   byte[] buffer=new byte[1048576];long done=0;
   for(int p=0;p<count;p++) using(FileStream input=File.OpenRead(destination+".part"+p)){int read;while((read=input.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();output.Write(buffer,0,read);done+=read;if(progress!=null)progress(done);}}
  }
  using(SHA256 sha=SHA256.Create()) using(FileStream input=File.OpenRead(temporary)){
   // Hashing progress starts at size, so one callback covers both passes and runs from 0 up to
   // twice size.
   byte[] buffer=new byte[1048576];long done=size;int read;while((read=input.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,read,buffer,0);done+=read;if(progress!=null)progress(done);}
   sha.TransformFinalBlock(new byte[0],0,0);
   hash=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
  }
  cancel.ThrowIfCancellationRequested();
  if(new FileInfo(temporary).Length!=size||hash!=expected)
  {
   File.Delete(temporary);
   // Parts are renamed to unique .bad names, so Completed finds none and the next run downloads
   // every part afresh.
   for(int p=0;p<count;p++)File.Move(destination+".part"+p,destination+".bad-"+Guid.NewGuid().ToString("N")+"-"+p);
   throw new IOException("Download checksum did not match. Reopen the launcher for a clean retry.");
  }
  if(File.Exists(destination))File.Delete(destination);
  File.Move(temporary,destination);
  for(int p=0;p<count;p++)File.Delete(destination+".part"+p);
 }
}
