/*
 * Brings a game folder in line with a published manifest while holding an exclusive lock file, so
 * two syncs never write the same folder at once. RunAsync first has the Vietnamese and CEF
 * packages checked, then walks the manifest's file list. It skips entries the verification cache
 * accepts and downloads the rest, and the cache is saved whether the run succeeds or throws.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace MiroNex;

internal static class ClientSync
{
 static async Task<FileStream> AcquireLockAsync(string game)
 {
  var path=ClientDownload.TargetPath(game,".mitetec_update.lock"); var timeout=Stopwatch.StartNew();
  // Retries every 200 ms while another process holds the lock; once two minutes have passed, the
  // filter no longer matches and the IOException reaches the caller.
  while(true){try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
   catch(IOException) when (timeout.Elapsed < TimeSpan.FromMinutes(2)){await Task.Delay(200).ConfigureAwait(false);}}
 }
 internal static async Task<Result> RunAsync(HttpClient http,JsonElement manifest,string game,Action<string> log,IProgress<(int Percent,string Text)>? progress=null,bool forceHash=false)
 {
  var clock=Stopwatch.StartNew(); using var syncLock=await AcquireLockAsync(game).ConfigureAwait(false); var cache=new FileVerificationCache(game,forceHash);
  int count=0,downloaded=0,total=manifest.GetProperty("files").GetArrayLength();
  // The finally block saves the cache even when a download fails, so hashes computed before the
  // failure are not lost.
  try
  {
   progress?.Report((1,"Đang kiểm tra bộ tiếng Việt...")); await ClientPackages.EnsureVietnameseAsync(http,manifest,game,log,cache).ConfigureAwait(false);
   progress?.Report((3,"Đang kiểm tra bộ CEF...")); bool cef=await ClientPackages.EnsureCefAsync(http,manifest,game,log,cache).ConfigureAwait(false);
   foreach(var entry in manifest.GetProperty("files").EnumerateArray()){count++;string relative=entry.GetProperty("path").GetString()!;string target=ClientDownload.TargetPath(game,relative);
    // A protected user config file that already exists is left alone even if it differs from the
    // manifest; a missing one is still downloaded.
    if(File.Exists(target)&&MainWindow.IsProtectedUserConfigFile(relative))continue;
    // The percentage comes from the entry count and never drops below the 3 set by the CEF step,
    // e.g. entry 50 of 200 reports 25.
    if(await cache.MatchesAsync(entry).ConfigureAwait(false))continue;progress?.Report((Math.Max(3,(int)(100L*count/Math.Max(1,total))),$"Đang cập nhật {count}/{total}: {relative}"));
    // Each file gets its own 15-minute timeout, and only a completed download is recorded in the
    // cache and counted.
    using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(15));await ClientDownload.DownloadAsync(http,entry.GetProperty("url").GetString()!,target,entry.GetProperty("sha256").GetString()!,entry.GetProperty("size").GetInt64(),timeout.Token).ConfigureAwait(false);cache.RecordDownload(entry);downloaded++;
   }
   var result=new Result(total,downloaded,cef,cache.CacheHits,cache.Hashes,cache.HashedBytes,clock.ElapsedMilliseconds);
   log($"[UPDATE OK] Checked={total}; Downloaded={downloaded}; CEFInstalled={cef}; CacheHits={cache.CacheHits}; Hashed={cache.Hashes}; HashBytes={cache.HashedBytes}; ElapsedMs={result.ElapsedMs}");
   return result;
  }finally{await cache.SaveAsync().ConfigureAwait(false);}
 }
 internal sealed record Result(int Checked,int Downloaded,bool CefInstalled,int CacheHits,int Hashes,long HashedBytes,long ElapsedMs);
}
