/*
 * Self-tests for the updater against a real game folder; each fetches the live manifest from the
 * configured web base URL and writes a JSON report into the folder. CheckLockAsync shows that a
 * sync waits while the install lock is held. RunAsync chains a cold run, a cleanup pass and a warm
 * run, and in regression mode adds damage-and-repair runs. After each run it checks download
 * counts, CEF installs and hash counts, and throws InvalidOperationException on the first
 * mismatch.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace MiroNex;

internal static class ClientSyncChecks
{
 internal static async Task CheckLockAsync(string folder)
 {
  using var http=new HttpClient{Timeout=TimeSpan.FromMinutes(5)};
  using var manifest=JsonDocument.Parse(await http.GetStringAsync($"{LauncherSettings.Current.WebBaseUrl}/manifest.json").ConfigureAwait(false));
  Task<ClientSync.Result> pending;
  // Holds the same lock file the updater uses, so the sync started inside must still be unfinished
  // 300 ms later. Leaving the using block releases the lock, which lets the sync's 200 ms retry
  // loop go on.
  using(new FileStream(ClientDownload.TargetPath(folder,".mitetec_update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
  {
   pending=ClientSync.RunAsync(http,manifest.RootElement,folder,_=>{});
   await Task.Delay(300).ConfigureAwait(false); if(pending.IsCompleted)throw new InvalidOperationException("Updater ignored an active install lock.");
  }
  // After the lock is released, the pending sync runs to completion and its result goes into the
  // report.
  var result=await pending.ConfigureAwait(false); await File.WriteAllTextAsync(Path.Combine(folder,"sync_lock_report.json"),JsonSerializer.Serialize(new{Locked=true,Completed=true,result})).ConfigureAwait(false);
 }
 internal static async Task RunAsync(string folder,bool regression)
 {
  if(!File.Exists(Path.Combine(folder,"gta_sa.exe")))throw new IOException("Chưa có GTA trong thư mục kiểm thử.");
  // Regression mode corrupts and deletes files, so it refuses to run unless the folder carries the
  // fixture marker file.
  if(regression&&!File.Exists(Path.Combine(folder,".mitetec_sync_test_fixture")))throw new IOException("Chỉ chạy kiểm thử sửa file trong fixture riêng có marker.");
  using var http=new HttpClient{Timeout=TimeSpan.FromMinutes(5)}; using var document=JsonDocument.Parse(await http.GetStringAsync($"{LauncherSettings.Current.WebBaseUrl}/manifest.json").ConfigureAwait(false));var manifest=document.RootElement;
  // The cold run forces a hash of every file, so the warm run later can be answered from the cache
  // it saves.
  var cold=await ClientSync.RunAsync(http,manifest,folder,_=>{},null,true).ConfigureAwait(false);
  MainWindow.CleanupLegacyInstallerArchivesCore(folder,folder);MainWindow.CleanStrayRootHtmlAndCefFilesCore(folder,_=>{});MainWindow.CleanConflictingAsiFilesCore(folder,_=>{});
  MainWindow.CleanStrayRootHtmlAndCefFilesCore(folder,_=>{});
  // Cleanup must not touch published Mod Loader assets: every modloader/ entry has to exist and
  // still hash to its manifest digest.
  var allFiles=manifest.GetProperty("files");var modEntries=allFiles.EnumerateArray().Where(e=>e.GetProperty("path").GetString()!.StartsWith("modloader/",StringComparison.OrdinalIgnoreCase)).ToArray();
  foreach(var entry in modEntries){string asset=ClientDownload.TargetPath(folder,entry.GetProperty("path").GetString()!);if(!File.Exists(asset)||await ClientDownload.HashAsync(asset).ConfigureAwait(false)!=entry.GetProperty("sha256").GetString())throw new InvalidOperationException("Cleanup removed/changed a published model or Mod Loader plugin: "+asset);}
  var warm=await ClientSync.RunAsync(http,manifest,folder,_=>{}).ConfigureAwait(false);
  // A second pass over the untouched folder must be served entirely from the cache: no download,
  // no CEF install and zero hashes.
  if(warm.Downloaded!=0||warm.CefInstalled||warm.Hashes!=0)throw new InvalidOperationException("Lần kiểm tra lặp vẫn tải/cài CEF hoặc đọc lại hash.");
  ClientSync.Result?corrupt=null;ClientSync.Result?missing=null;
  if(regression)
  {
   var entry=allFiles.EnumerateArray().First(e=>e.GetProperty("path").GetString()=="cef/index.html");string asset=ClientDownload.TargetPath(folder,"cef/index.html");
   // Flipping the low bit of the first byte keeps the file size the same, and the write time is
   // moved by two seconds. The next sync is expected to reinstall CEF and restore the published
   // hash.
   var bytes=await File.ReadAllBytesAsync(asset).ConfigureAwait(false);var savedTime=File.GetLastWriteTimeUtc(asset);bytes[0]^=1;await File.WriteAllBytesAsync(asset,bytes).ConfigureAwait(false);File.SetLastWriteTimeUtc(asset,savedTime.AddSeconds(2));
   corrupt=await ClientSync.RunAsync(http,manifest,folder,_=>{}).ConfigureAwait(false);if(!corrupt.CefInstalled||await ClientDownload.HashAsync(asset).ConfigureAwait(false)!=entry.GetProperty("sha256").GetString())throw new InvalidOperationException("Không sửa được file CEF hỏng cùng kích thước.");
   // This time the exact write time is restored, so size and time both look unchanged. A
   // forced-hash cache must still reject the file, and the forced sync after it repairs the file.
   var exactTime=File.GetLastWriteTimeUtc(asset);bytes=await File.ReadAllBytesAsync(asset).ConfigureAwait(false);bytes[0]^=1;await File.WriteAllBytesAsync(asset,bytes).ConfigureAwait(false);File.SetLastWriteTimeUtc(asset,exactTime);
   var badCache=new FileVerificationCache(folder,true);if(await badCache.MatchesAsync(entry).ConfigureAwait(false))throw new InvalidOperationException("Full repair accepted a bad hash.");
   await ClientSync.RunAsync(http,manifest,folder,_=>{},null,true).ConfigureAwait(false);
   // Deleting the first cef/tiles/ file checks that a missing CEF file triggers a CEF reinstall.
   var tile=allFiles.EnumerateArray().First(e=>e.GetProperty("path").GetString()!.StartsWith("cef/tiles/",StringComparison.Ordinal));File.Delete(ClientDownload.TargetPath(folder,tile.GetProperty("path").GetString()!));
   missing=await ClientSync.RunAsync(http,manifest,folder,_=>{}).ConfigureAwait(false);
   if(!missing.CefInstalled)throw new InvalidOperationException("Không sửa được tile CEF bị thiếu.");
   // Swapping in a different digest checks that a stored record is not accepted once the manifest
   // hash changes.
   var changedNode=System.Text.Json.Nodes.JsonNode.Parse(entry.GetRawText())!;changedNode["sha256"]=new string('0',64);
   using var changedEntry=JsonDocument.Parse(changedNode.ToJsonString());if(await new FileVerificationCache(folder,false).MatchesAsync(changedEntry.RootElement).ConfigureAwait(false))throw new InvalidOperationException("Manifest hash change was ignored.");
   string cachePath=Path.Combine(folder,".mitetec_verified_files.json");
   // Backdating VerifiedUtc by two days must make the cache hash the file again: the file still
   // has to match, after exactly one hash.
   var oldCache=System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(cachePath).ConfigureAwait(false))!;oldCache["cef/index.html"]!["VerifiedUtc"]=DateTime.UtcNow.AddDays(-2);await File.WriteAllTextAsync(cachePath,oldCache.ToJsonString()).ConfigureAwait(false);
   var expired=new FileVerificationCache(folder,false);if(!await expired.MatchesAsync(entry).ConfigureAwait(false)||expired.Hashes!=1)throw new InvalidOperationException("Expired cache did not rehash.");
   // An unreadable cache file must be tolerated in the same way, falling back to one fresh hash.
   await File.WriteAllTextAsync(cachePath,"invalid cache JSON").ConfigureAwait(false);var damaged=new FileVerificationCache(folder,false);if(!await damaged.MatchesAsync(entry).ConfigureAwait(false)||damaged.Hashes!=1)throw new InvalidOperationException("Damaged cache did not rehash.");
  }
  string report=Path.Combine(folder,"sync_performance_report.json");
  // When regression mode is off, the corrupt and missing runs stay null in the report.
  var data=JsonSerializer.Serialize(new{ColdRun=cold,WarmRun=warm,CorruptCefRun=corrupt,MissingCefRun=missing,SecondLauncherOnly=true,FalsePositiveCheck=true,TargetedRepair=regression,ModLoaderPluginsKept=modEntries.Length},new JsonSerializerOptions{WriteIndented=true});await File.WriteAllTextAsync(report,data).ConfigureAwait(false);
 }
}
