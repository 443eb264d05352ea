/*
 * Wraps two local command-line tools. A speech tool gets each WAV on stdin and runs as a
 * short-lived child per call. A chat server is launched lazily and reused. StartServer, Ask and
 * Complete launch or reuse that server on a loopback port, poll its health endpoint, post one chat
 * request and parse the reply with Answer. All server state is guarded by one lock. The idle
 * stopwatch restarts after each request, so TrimIdle only retires a server unused for two minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TruckAssistant {
    class LocalEngine : IDisposable {
        public readonly LocalPack Pack;

        /// <summary>
        /// A third of the logical cores, clamped to 1..4: 8 cores give 2, 16 give 5 then 4, and 2
        /// give 0 then 1.
        /// </summary>
        private static readonly int threads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 3));
        private readonly object gate = new object();
        /// <summary>
        /// Per-instance key: handed to the server as LLAMA_API_KEY and sent by the client as a
        /// bearer token, so requests need this value.
        /// </summary>
        private readonly string nonce = Guid.NewGuid().ToString("N");
        private readonly HttpClient local;
        private readonly Stopwatch idle = new Stopwatch();
        private Process server;
        private string address;
        private bool disposed;
        internal volatile bool Driving;
        /// <summary>
        /// Thread count the running server was launched with, compared against Workers to decide
        /// whether to relaunch.
        /// </summary>
        private int serverWorkers;

        public virtual bool Ready { get { return Pack.Ready; } }
        public LocalEngine(LocalPack pack = null) {
            Pack = pack ?? new LocalPack(null);
            local = new HttpClient(new HttpClientHandler(){UseProxy=false,UseCookies=false,AllowAutoRedirect=false});
            local.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",nonce);
            local.Timeout=TimeSpan.FromSeconds(75);
        }

        static ProcessStartInfo Options(string file,string args){
            return new ProcessStartInfo(){FileName=file,Arguments=args,UseShellExecute=false,CreateNoWindow=true,
                WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(file)};
        }

        /// <summary>
        /// While Driving is set, both tools get at most two threads.
        /// </summary>
        internal int Workers { get { return Driving ? Math.Min(2, threads) : threads; } }

        internal void TrimIdle() {
            lock(gate) {
                // A stopped stopwatch means a request is in flight or none finished yet, since
                // StartServer resets it and Ask restarts it afterwards.
                if (server==null || !idle.IsRunning || idle.Elapsed.TotalMinutes<2) return;
                Retire();
            }
        }
        /// <summary>
        /// Detaches the server under the lock and kills it on a background task, so callers holding
        /// the lock don't wait up to 1.2 s for exit.
        /// </summary>
        void Retire() {
            var child=server; server=null; idle.Reset();
            if (child!=null) Task.Run(delegate(){ try{Stop(child);}finally{child.Dispose();} });
        }
        static void Quiet(Process child) { try{child.PriorityClass=ProcessPriorityClass.BelowNormal;}catch{} }
        internal static void Stop(Process child) {
            if (child==null) return;
            try { if (!child.HasExited){child.Kill();child.WaitForExit(1200);} } catch {}
        }

        public async Task CheckInstallation(CancellationToken cancel) {
            // A 44-byte PCM header plus 32000 zero bytes: mono, 16 kHz, 16-bit, 32000 bytes per
            // second, so one second of silence. The RIFF size 32036 is the total minus 8.
            byte[] wav=new byte[32044];
            using(BinaryWriter w=new BinaryWriter(new MemoryStream(wav),Encoding.ASCII)){
                w.Write(Encoding.ASCII.GetBytes("RIFF"));w.Write(32036);w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);w.Write((short)1);w.Write((short)1);w.Write(16000);w.Write(32000);w.Write((short)2);
                w.Write((short)16);w.Write(Encoding.ASCII.GetBytes("data"));w.Write(32000);
            }
            // Probe mode accepts an empty transcript, because silence yields none, yet still fails
            // on a nonzero exit code.
            await RunWhisper(wav,cancel,true).ConfigureAwait(false);
            await Ask("Réponds en un seul mot. /no_think",
                new object[]{new {role="user",content="Dis bonjour."}},cancel).ConfigureAwait(false);
        }

        public virtual Task<string> Transcribe(byte[] wav,CancellationToken cancel){
            return RunWhisper(wav,cancel,false);
        }
        Task<string> RunWhisper(byte[] wav,CancellationToken cancel,bool probe){
            return Task.Run(async delegate(){
                cancel.ThrowIfCancellationRequested();
                // The model path is relative to the working directory, which Options sets to the
                // tool's own folder.
                var start=Options(Pack.VoicePath,"-m ..\\base.bin -l fr -t "+Workers+" -np -nt -f -");
                start.RedirectStandardInput=start.RedirectStandardOutput=start.RedirectStandardError=true;
                start.StandardOutputEncoding=new UTF8Encoding(false);
                using(var child=Process.Start(start))
                using(var stop=CancellationTokenSource.CreateLinkedTokenSource(cancel)){
                    Quiet(child);
                    // A 45 s cap on the whole run, linked to the caller's token; either firing
                    // kills the child.
                    stop.CancelAfter(TimeSpan.FromSeconds(45));
                    using(stop.Token.Register(delegate(){Stop(child);}))
                    try {
                        // Both output pipes are drained before the input is written; otherwise a
                        // full stderr buffer could block the child and stall the write.
                        Task<string> read=child.StandardOutput.ReadToEndAsync();
                        Task<string> err=child.StandardError.ReadToEndAsync();
                        Stream input=child.StandardInput.BaseStream;
                        await input.WriteAsync(wav,0,wav.Length,stop.Token).ConfigureAwait(false);
                        // Closing stdin marks the end of the audio stream, which lets the tool
                        // finish and exit.
                        input.Close();
                        child.WaitForExit();
                        await err.ConfigureAwait(false);
                        string result=(await read.ConfigureAwait(false)).Trim();
                        // After a kill the exit code is nonzero, so cancellation is reported first
                        // rather than as a startup failure.
                        stop.Token.ThrowIfCancellationRequested();
                        if (child.ExitCode!=0) throw new ApiFailure("Whisper n’a pas démarré. Vérifie le pack local et Visual C++ x64.");
                        if (!probe && (result.Length==0 || result=="[BLANK_AUDIO]")) throw new ApiFailure("Je n’ai pas compris. Réessaie plus près du micro.");
                        return result;
                    } finally {
                        Stop(child);
                    }
                }
            },cancel);
        }

        string StartServer(CancellationToken cancel,out bool launching){
            lock(gate) {
                launching=false;
                cancel.ThrowIfCancellationRequested();
                if (disposed) throw new ObjectDisposedException("LocalEngine");
                // Resetting here stops TrimIdle from retiring the server while this request runs.
                idle.Reset();
                int desired=Workers;
                // Only a server with more threads than now allowed is relaunched, such as when
                // Driving turns on; one with fewer is kept.
                if (server!=null && serverWorkers>desired) Retire();
                // An exited server falls through and is relaunched on a new port.
                if (server!=null && !server.HasExited) return address;
                serverWorkers=desired;
                if (server!=null) { server.Dispose(); server=null; }
                // Binding port 0 lets the OS pick a free loopback port, which is released just
                // before the server claims it.
                TcpListener probe=new TcpListener(IPAddress.Loopback,0);
                int port;
                try { probe.Start();port=((IPEndPoint)probe.LocalEndpoint).Port; }
                finally { probe.Stop(); }
                address="http://127.0.0.1:"+port;
                var start=Options(Pack.ChatPath,"-m ..\\qwen.gguf --host 127.0.0.1 --port "+port+
                    " --no-webui --parallel 1 -c 4096 -t "+desired+" -tb "+desired+" -ngl 0 --jinja");
                start.EnvironmentVariables["LLAMA_API_KEY"]=nonce;
                server=Process.Start(start);
                Quiet(server); launching=true;
                return address;
            }
        }

        public virtual async Task<string> Ask(string context,object[] history,CancellationToken cancel){
            bool launching;
            string root=StartServer(cancel,out launching);
            try {
                return await Complete(root,launching,context,history,cancel).ConfigureAwait(false);
            } finally {
                // The idle timer restarts only if the server used is still current; a request to a
                // retired or replaced server leaves the new one's timer alone.
                lock(gate) if (server!=null && address==root) idle.Restart();
            }
        }
        async Task<string> Complete(string root,bool launching,string context,object[] history,CancellationToken cancel){
                        // Launch wait, health polling and the completion share one 90 s limit.
                        using(var limit=CancellationTokenSource.CreateLinkedTokenSource(cancel)){
                        limit.CancelAfter(TimeSpan.FromSeconds(90));
                        // A fresh process gets a short head start before the first health probe.
                        if (launching) await Task.Delay(750,limit.Token).ConfigureAwait(false);
                        while(true){
                            limit.Token.ThrowIfCancellationRequested();
                            bool dead;
                            // A server that exits while loading, or is unloaded, ends the wait
                            // with an error instead of polling until the limit.
                            lock(gate) dead=disposed || server==null || server.HasExited;
                            if (dead) throw new ApiFailure("Le moteur local n’a pas démarré. Vérifie Visual C++ x64 et le pack IA.");
                            using(var tries=CancellationTokenSource.CreateLinkedTokenSource(limit.Token)){
                                // Each probe gets 2.2 s; a probe timeout is swallowed and polling
                                // continues unless the overall limit fired.
                                tries.CancelAfter(2200);
                                try {
                                    using(var ping=await local.GetAsync(root+"/health",tries.Token).ConfigureAwait(false))
                                    if (ping.IsSuccessStatusCode) break;
                                }
                                catch (HttpRequestException) {}
                                catch (OperationCanceledException) { limit.Token.ThrowIfCancellationRequested(); }
                            }
                            // A 180 ms pause between probes; refused connections during startup
                            // surface as HttpRequestException and are ignored.
                            await Task.Delay(180,limit.Token).ConfigureAwait(false);
                        }
                        var messages=new List<object>();
                        messages.Add(new {role="system",content=context});
                        // The system context always comes first, followed by the caller's history
                        // in order.
                        messages.AddRange(history);
                        string body=new JavaScriptSerializer().Serialize(new {messages=messages,
                            stream=false,max_tokens=170,temperature=0.65,
                            chat_template_kwargs=new{enable_thinking=false}});
                        using(var content=new StringContent(body,Encoding.UTF8,"application/json"))
                        using(var response=await local.PostAsync(root+"/v1/chat/completions",content,limit.Token).ConfigureAwait(false)){
                            if (!response.IsSuccessStatusCode) throw new ApiFailure("Le modèle n’a pas pu répondre. Essaie une nouvelle discussion.");
                            string raw=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            limit.Token.ThrowIfCancellationRequested();
                            return Answer(raw);
                        }
                }
        }
        /// <summary>
        /// Takes choices[0].message.content and strips think blocks, including one left
        /// unterminated to the end of the text. Any missing field, bad cast or empty result becomes
        /// the same ApiFailure.
        /// </summary>
        internal static string Answer(string raw){
            try {
                var value=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
                var choices=(System.Collections.IList)value["choices"];
                var first=(Dictionary<string,object>)choices[0];
                var message=(Dictionary<string,object>)first["message"];
                string text=Regex.Replace((string)message["content"],@"<think>[\s\S]*?(</think>|$)","").Trim();
                if (text.Length>0) return text;
            } catch (Exception) {}
            throw new ApiFailure("Réponse locale vide. Reformule ta question.");
        }

        public void Unload() {
            lock(gate) {
                if (server==null) return;
                // Stops synchronously under the lock, unlike Retire, so the process is gone when
                // Unload returns.
                Stop(server); server.Dispose(); server=null;
            }
        }
        /// <summary>
        /// Setting disposed first makes later StartServer calls throw instead of launching a new
        /// server.
        /// </summary>
        public void Dispose() { lock(gate) { disposed=true;Unload();local.Dispose(); } }
    }
}
