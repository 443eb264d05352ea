/*
 * Installs the offline AI engines and models under one root folder and reports whether that
 * installation is complete. Install takes an exclusive lock file and deletes the ready marker. It
 * then fetches two engine archives through Engine, which looks up release metadata, selects an
 * asset with Asset, downloads it with Fetch and unpacks it with Extract. It then fetches the two
 * models directly with Fetch and writes the marker last. Each download is hash-checked before it
 * replaces its destination, so Ready is true only after a full run has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TruckAssistant {
 // Curated local pack. URLs and hashes are fixed in source.
 internal sealed class LocalPack {
  private const string ChatHash="d2387ca2dbfee2ffabce7120d3770dadca0b293052bc2f0e138fdc940d9bc7b5";
  private const string VoiceHash="60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe";
  private const string ChatUrl="https://huggingface.co/ggml-org/Qwen3-1.7B-GGUF/resolve/main/Qwen3-1.7B-Q4_K_M.gguf";
  private const string VoiceUrl="https://huggingface.co/ggerganov/whisper.cpp/resolve/fb5ed9369c26eaf08392504d8446da431e0fffb9/ggml-base.bin";
  public readonly string Root;
  public string ChatPath{get{return Path.Combine(Root,"texte","llama-server.exe");}}
  public string VoicePath{get{return Path.Combine(Root,"parole","whisper-cli.exe");}}
  public string Model{get{return Path.Combine(Root,"qwen.gguf");}}
  public string SpeechModel{get{return Path.Combine(Root,"base.bin");}}
  /// <summary>
  /// Requires the marker as well as the four files, because the files can exist after an
  /// interrupted run while the marker is written only at the very end.
  /// </summary>
  public bool Ready{get{return File.Exists(ChatPath) && File.Exists(VoicePath) && File.Exists(Model)
   && File.Exists(SpeechModel) && File.Exists(Path.Combine(Root,"ready"));}}
  /// <summary>
  /// A null path gives LocalApplicationData\TruckAssistant\ia-04.
  /// </summary>
  public LocalPack(string path=null){
   Root=path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "TruckAssistant","ia-04");
  }
  /// <summary>
  /// Returns lowercase hex without dashes, the same form as the hash constants and the text after
  /// "sha256:" that Asset returns, so plain string equality works.
  /// </summary>
  internal static string Hash(string path){
   using(var sha=System.Security.Cryptography.SHA256.Create())
    using(var input=File.OpenRead(path))
     return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").ToLowerInvariant();
  }
  // Atomic download: HTTPS only, size ceiling, SHA-256 before rename
  // and removal of the partial file on every exception.
  internal static async Task Fetch(HttpClient client,string url,string expected,string dest,
   long limit,string label,IProgress<string> progress,CancellationToken cancel) {
   cancel.ThrowIfCancellationRequested();
   // A destination that already matches the hash is kept, so running the installer again skips
   // finished files.
   if(File.Exists(dest) && Hash(dest)==expected) return;
   // A random temp name, opened with CreateNew, keeps leftover or concurrent partial files from
   // clashing with each other.
   var temp=dest+"."+Guid.NewGuid().ToString("N")+".part";
   try {
    progress.Report(label+"  ·  Connexion…");
    using(var reply=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,cancel).ConfigureAwait(false)) {
     reply.EnsureSuccessStatusCode();
     // After redirects, RequestMessage holds the final address, so this rejects a redirect that
     // ends on plain HTTP.
     if(reply.RequestMessage!=null && reply.RequestMessage.RequestUri.Scheme!="https")
      throw new ApiFailure("Lien de téléchargement non sécurisé.");
     // With no Content-Length the total is 0, and progress shows only the megabytes received so
     // far.
     long total=reply.Content.Headers.ContentLength ?? 0;
     using(var input=await reply.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
      // Disposing the stream on cancellation makes a read that is blocked fail, so cancelling does
      // not wait for the network.
      using(cancel.Register(()=>input.Dispose())) using(var output=File.Open(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
      var buffer=new byte[131072]; long received=0; long shown=-1; int read;
      while((read=await input.ReadAsync(buffer,0,buffer.Length,cancel).ConfigureAwait(false))>0) {
       // The limit is checked before writing, so the temp file never grows past it.
       received+=read; if(received>limit) throw new ApiFailure("Fichier trop volumineux. Installation arrêtée.");
       output.Write(buffer,0,read);
       // Reports only when the count of whole megabytes changes, which is about once every eight
       // 131072-byte reads.
       if(received/1000000!=shown){shown=received/1000000; progress.Report(label+"  ·  "+shown+" Mo"+(total>0?" / "+(total/1000000)+" Mo":""));}
      }}
     }
    }
    progress.Report(label+"  ·  Vérification SHA-256…");
    if(Hash(temp)!=expected) throw new ApiFailure("Fichier incomplet ou modifié. Relance le téléchargement.");
    // Checked after hashing so that a cancelled run leaves the existing destination untouched.
    cancel.ThrowIfCancellationRequested();
    // Replace is needed because an existing destination reached here only by failing the hash
    // check.
    if(File.Exists(dest)) File.Replace(temp,dest,null); else File.Move(temp,dest);
   } finally {
    // Runs on success too: after the move the temp file is gone, so this deletes only partial or
    // rejected files.
    if(File.Exists(temp)) File.Delete(temp);
   }
  }
  // Release metadata of a fixed tag from the official GitHub project. The asset is
  // selected by name and GitHub-supplied SHA-256; assets without a digest are rejected.
  internal static string[] Asset(string json,string project,string tag) {
   var reply=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=2000000}.DeserializeObject(json) as Dictionary<string,object>;
   // A missing object, or metadata for a different tag, stops the install.
   if(reply==null || Convert.ToString(reply["tag_name"])!=tag) throw new ApiFailure("Version du moteur inattendue.");
   foreach(Dictionary<string,object> asset in (object[])reply["assets"]) {
    var name=(string)asset["name"]; var candidate=name.ToLowerInvariant();
    // The chat engine needs the exact CPU build name, while the other engine accepts any x64 zip
    // whose name contains none of the listed GPU or non-Windows markers.
    bool windows=project=="llama.cpp" ? candidate=="llama-"+tag+"-bin-win-cpu-x64.zip"
     : candidate.StartsWith("whisper-") && candidate.EndsWith("x64.zip")
       && !new[]{"cuda","vulkan","openblas","sycl","rocm","metal","openvino","linux","darwin","macos"}.Any(candidate.Contains);
    if(!windows || name.Contains("/") || name.Contains("\\") || !asset.ContainsKey("digest")) continue;
    var url="https://github.com/ggml-org/"+project+"/releases/download/"+tag+"/"+name;
    var digest=Convert.ToString(asset["digest"]);
    // The download URL must equal the one built from the project, tag and name, and the digest
    // must be lowercase SHA-256 hex. The returned hash strips the 7-character "sha256:" prefix,
    // and the first matching asset wins.
    if(Convert.ToString(asset["browser_download_url"])==url
     && Regex.IsMatch(digest,"^sha256:[0-9a-f]{64}$"))
     return new[]{url,digest.Substring(7)};
   }
   throw new ApiFailure("Version Windows x64 introuvable ou non vérifiable pour "+project+".");
  }
  // Only the required executable, its libraries and licence files are copied,
  // never an arbitrary archive path, within a total size ceiling.
  internal static void Extract(string archive,string exe) {
   var dir=Path.GetDirectoryName(exe); Directory.CreateDirectory(dir);
   using(var zip=ZipFile.OpenRead(archive)) {
    // Name is the last path segment, so the executable may sit in any folder of the archive, but
    // it must appear exactly once.
    ZipArchiveEntry[] found=zip.Entries.Where(e=>e.Name==Path.GetFileName(exe)).ToArray();
    if(found.Length!=1) throw new ApiFailure("Moteur Windows introuvable dans l’archive.");
    long total=0;
    foreach(var item in zip.Entries) {
     var name=item.Name;
     // Skips directory entries (empty Name) and any name that is not a plain file name, so every
     // output path stays inside dir.
     if(String.IsNullOrEmpty(name) || Path.GetFileName(name)!=name || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0) continue;
     if(item!=found[0] && !name.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)
      && !name.StartsWith("LICENSE",StringComparison.OrdinalIgnoreCase)) continue;
     // Sums uncompressed sizes; the total of the kept entries may not exceed 600,000,000 bytes.
     total+=item.Length; if(total>600000000) throw new ApiFailure("Archive de moteur invalide.");
     item.ExtractToFile(Path.Combine(dir,name),true);
    }
   }
  }
  private async Task Engine(HttpClient http,string project,string tag,string exe,string label,
   IProgress<string> progress,CancellationToken token) {
   progress.Report(label+"  ·  Recherche de la version Windows…");
   var request="https://api.github.com/repos/ggml-org/"+project+"/releases/tags/"+tag;
   string release;
   using(var response=await http.GetAsync(request,token).ConfigureAwait(false)) {
    response.EnsureSuccessStatusCode();
    release=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
   }
   var asset=Asset(release,project,tag);
   var archive=exe+".zip";
   Directory.CreateDirectory(Path.GetDirectoryName(exe));
   // The archive sits next to the executable. If Extract throws, the archive stays, and a later
   // run reuses it through Fetch's hash check.
   await Fetch(http,asset[0],asset[1],archive,250000000,label,progress,token).ConfigureAwait(false);
   Extract(archive,exe);
   File.Delete(archive);
  }
  public async Task Install(IProgress<string> progress,CancellationToken cancel) {
   // A value of 0 means the system chooses the protocols and is left unchanged; any other setting
   // gets TLS 1.2 added.
   if(ServicePointManager.SecurityProtocol!=0) ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
   Directory.CreateDirectory(Root);
   // Only one installer at a time can replace the ready marker, models and engines.
   using(var exclusive=File.Open(Path.Combine(Root,"install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
    using(var http=new HttpClient(new HttpClientHandler{UseCookies=false})) {
    http.DefaultRequestHeaders.UserAgent.ParseAdd("TruckAssistant/1.0.0"); http.Timeout=TimeSpan.FromMinutes(10);
    // Removing the marker first keeps Ready false if any later step fails or is cancelled.
    var gate=Path.Combine(Root,"ready"); if(File.Exists(gate)) File.Delete(gate);
    await Engine(http,"llama.cpp","b13170",ChatPath,"1/4  Moteur de discussion",progress,cancel).ConfigureAwait(false);
    await Engine(http,"whisper.cpp","b5907",VoicePath,"2/4  Moteur vocal",progress,cancel).ConfigureAwait(false);
    await Fetch(http,VoiceUrl,VoiceHash,SpeechModel,180000000,"3/4  Whisper français",progress,cancel).ConfigureAwait(false);
    await Fetch(http,ChatUrl,ChatHash,Model,1600000000,"4/4  Qwen 3",progress,cancel).ConfigureAwait(false);
    cancel.ThrowIfCancellationRequested();
    File.WriteAllText(gate,"b13170 b5907 Qwen3 1.7B Whisper base");
   }
  }
 }
}
