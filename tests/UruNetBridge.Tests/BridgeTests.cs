/*
 * Starts the bridge executable as a separate process and checks it from outside, through its
 * console output and WebSocket messages on port 8080. The fingerprint reader is the folder-based
 * DPUruNet reader in this document: a test drops an image file into a temp folder, and the bridge
 * turns it into a FINGERPRINT_CAPTURED template. Each `Bridge` owns one process, its temp folder
 * and its sockets, and `Dispose` tears all three down. Identical image bytes always give the same
 * template, because extraction is a SHA-256 of the bytes.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace UruNetBridge.Tests
{
    // El puerto 8080 es fijo: todos los tests están en una clase y se ejecutan uno tras otro
    public class BridgeTests
    {
        /// <summary>
        /// Two different byte strings, so their templates differ and compare with score
        /// int.MaxValue.
        /// </summary>
        private static readonly byte[] ImageA = Encoding.UTF8.GetBytes("huella del dedo A");
        private static readonly byte[] ImageB = Encoding.UTF8.GetBytes("huella del dedo B");

        [Fact]
        public void StartsWithReaderAndListens()
        {
            using var bridge = new Bridge();
            bridge.WaitFor("[OK] Lector activado");
            bridge.WaitFor("[WS] Servidor WebSocket escuchando en ws://localhost:8080");
        }

        [Fact]
        public void OpensReaderOnceItIsConnected()
        {
            // The reader folder is not created yet, so GetReaders finds no reader at startup.
            using var bridge = new Bridge(withReader: false);
            bridge.WaitFor("[AVISO] No se encontró ningún lector");
            Assert.DoesNotContain("[OK] Lector activado", bridge.Output);
            // Creating the folder plays the part of plugging the reader in. The bridge must look
            // for readers again by itself to pass within 8 seconds.
            Directory.CreateDirectory(bridge.ReaderDir);
            bridge.WaitFor("[OK] Lector activado", seconds: 8);
        }

        [Fact]
        public async Task ConnectGetsSensorStatus()
        {
            using var bridge = new Bridge();
            JsonElement status = await Bridge.Receive(await bridge.Connect("http://localhost:5173"));
            Assert.Equal("SENSOR_STATUS", status.GetProperty("type").GetString());
            Assert.True(status.GetProperty("connected").GetBoolean());

            // Una página de otro sitio abierta en el navegador no llega a conectarse
            await Assert.ThrowsAsync<WebSocketException>(() => bridge.Connect("http://example.com"));
        }

        [Fact]
        public async Task TouchReachesEveryClient()
        {
            using var bridge = new Bridge();
            ClientWebSocket first = await bridge.ConnectReady();
            ClientWebSocket second = await bridge.ConnectReady();

            // Both clients must receive the same template from one touch.
            bridge.Touch(ImageA);
            string templateA = await Bridge.Template(first);
            Assert.Equal(templateA, await Bridge.Template(second));

            // Touching the same image again gives the same template, which shows templates depend
            // only on the image bytes.
            bridge.Touch(ImageA);
            Assert.Equal(templateA, await Bridge.Template(first));
            bridge.Touch(ImageB);
            Assert.NotEqual(templateA, await Bridge.Template(first));
        }

        [Fact]
        public async Task VerifyMatchAnswersWithMatchedId()
        {
            using var bridge = new Bridge();
            ClientWebSocket ws = await bridge.ConnectReady();
            string templateA = await bridge.Capture(ws, ImageA);
            string templateB = await bridge.Capture(ws, ImageB);

            // The non-matching entry comes first, so a reply of "buscado" shows the bridge
            // searched past the first entry to the score-0 match.
            await Bridge.Send(ws, Verify(templateA, ("otro", templateB), ("buscado", templateA)));
            JsonElement found = await Bridge.Receive(ws);
            Assert.Equal("MATCH_RESULT", found.GetProperty("type").GetString());
            Assert.True(found.GetProperty("success").GetBoolean());
            Assert.Equal("buscado", found.GetProperty("matchedId").GetString());

            await Bridge.Send(ws, Verify(templateA, ("otro", templateB)));
            JsonElement missing = await Bridge.Receive(ws);
            Assert.False(missing.GetProperty("success").GetBoolean());
            Assert.Equal("Huella no reconocida.", missing.GetProperty("error").GetString());
        }

        // Un mensaje que no es JSON no corta la conexión; las plantillas ilegibles se saltan;
        // una trama de más de 65535 bytes (muchas plantillas) se lee entera
        [Fact]
        public async Task VerifySkipsBadTemplatesAndSurvivesBadMessages()
        {
            using var bridge = new Bridge();
            ClientWebSocket ws = await bridge.ConnectReady();
            string templateA = await bridge.Capture(ws, ImageA);
            string templateB = await bridge.Capture(ws, ImageB);

            await ws.SendAsync(Encoding.UTF8.GetBytes("esto no es JSON"), WebSocketMessageType.Text, true, Bridge.Timeout());
            // "%%%" is not valid base64. The second entry decodes but is not XML, so
            // Fmd.DeserializeXml would throw on it.
            var db = new List<(string, string)> { ("base64", "%%%"), ("xml", Convert.ToBase64String(Encoding.UTF8.GetBytes("no es XML"))) };
            // A thousand copies push the JSON frame well past 65535 bytes, the point where a
            // WebSocket frame needs the 64-bit length field.
            db.AddRange(Enumerable.Range(0, 1000).Select(i => ("otro" + i, templateB)));
            db.Add(("buscado", templateA));
            await Bridge.Send(ws, Verify(templateA, db.ToArray()));

            JsonElement found = await Bridge.Receive(ws);
            Assert.True(found.GetProperty("success").GetBoolean());
            Assert.Equal("buscado", found.GetProperty("matchedId").GetString());
        }

        [Fact]
        public async Task EmptyImageIsNotBroadcast()
        {
            using var bridge = new Bridge();
            ClientWebSocket ws = await bridge.ConnectReady();
            // An empty image makes CreateFmdFromFid return DP_FAILURE, so the bridge logs an error
            // instead of sending a template.
            bridge.Touch(new byte[0]);
            bridge.WaitFor("[ERROR] No se pudo extraer minucias");

            // Si la imagen vacía se hubiera emitido, el primer mensaje no sería la plantilla de A
            string firstTemplate = await bridge.Capture(ws, ImageA);
            // Both touches give the same template only if nothing from the empty image was queued
            // ahead of them.
            Assert.Equal(firstTemplate, await bridge.Capture(ws, ImageA));
        }

        // Un navegador que se va sin trama de cierre no deja al puente leyendo en vacío
        [Fact]
        public async Task DroppedClientLeavesBridgeIdle()
        {
            using var bridge = new Bridge();
            (await bridge.ConnectReady()).Abort();
            // Gives the bridge time to notice the aborted socket before CPU use is measured.
            Thread.Sleep(500);
            TimeSpan before = bridge.CpuTime;
            Thread.Sleep(2000);
            // A read loop that kept spinning on the dead socket would use close to the whole 2
            // seconds of CPU.
            Assert.True(bridge.CpuTime - before < TimeSpan.FromSeconds(0.5), $"CPU: {bridge.CpuTime - before}");
        }

        private static object Verify(string target, params (string id, string template)[] db)
        {
            // The tuple element names become the JSON property names "id" and "template" in each
            // dbTemplates entry.
            return new { type = "VERIFY_MATCH", targetTemplate = target, dbTemplates = db.Select(t => new { t.id, t.template }) };
        }
    }

    // Arranca UruNetBridge.exe con mono, como dice el README, con el lector en una carpeta temporal
    internal sealed class Bridge : IDisposable
    {
        /// <summary>
        /// The path is relative to the test output folder and points at the Debug net48 build of
        /// the bridge.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../src/dashboard-app/resources/UruNetBridge/bin/Debug/net48/UruNetBridge.exe"));

        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder output = new StringBuilder();
        private readonly List<ClientWebSocket> clients = new List<ClientWebSocket>();
        private readonly Process process;

        public Bridge(bool withReader = true)
        {
            // Without this folder, the DPURUNET_READER_DIR variable points at nothing, and the
            // bridge starts with no reader.
            if (withReader) Directory.CreateDirectory(ReaderDir);
            var start = new ProcessStartInfo("mono", Exe) { RedirectStandardOutput = true };
            start.Environment["DPURUNET_READER_DIR"] = ReaderDir;
            process = Process.Start(start);
            // Output lines arrive on another thread, so every access to the buffer takes the same
            // lock. The handler is attached before BeginOutputReadLine so no line is lost.
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.BeginOutputReadLine();
        }

        public string ReaderDir => Path.Combine(root, "lector");

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public TimeSpan CpuTime => process.TotalProcessorTime;

        public void WaitFor(string text, int seconds = 10)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Polls the collected output every 50 ms until the text appears or the deadline
            // passes.
            while (!Output.Contains(text))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException($"No apareció \"{text}\" en:\n{Output}");
                Thread.Sleep(50);
            }
        }

        public async Task<ClientWebSocket> Connect(string origin = null)
        {
            // Waiting for the listening log line keeps the connection from being tried before the
            // server is up.
            WaitFor("[WS] Servidor WebSocket escuchando");
            var ws = new ClientWebSocket();
            if (origin != null) ws.Options.SetRequestHeader("Origin", origin);
            // Registered before connecting, so Dispose also cleans up sockets whose handshake
            // failed.
            clients.Add(ws);
            await ws.ConnectAsync(new Uri("ws://localhost:8080"), Timeout());
            return ws;
        }

        // Conecta y deja atrás el SENSOR_STATUS inicial
        public async Task<ClientWebSocket> ConnectReady()
        {
            ClientWebSocket ws = await Connect();
            await Receive(ws);
            return ws;
        }

        // Un toque del dedo: el archivo aparece entero en la carpeta del lector
        public void Touch(byte[] image)
        {
            // The file is written in the root folder, outside the reader folder, and then moved
            // in. The reader therefore never sees a half-written file.
            string file = Path.Combine(root, Guid.NewGuid().ToString());
            File.WriteAllBytes(file, image);
            File.Move(file, Path.Combine(ReaderDir, Path.GetFileName(file)));
        }

        public async Task<string> Capture(ClientWebSocket ws, byte[] image)
        {
            Touch(image);
            return await Template(ws);
        }

        public static async Task<string> Template(ClientWebSocket ws)
        {
            JsonElement message = await Receive(ws);
            Assert.Equal("FINGERPRINT_CAPTURED", message.GetProperty("type").GetString());
            return message.GetProperty("template").GetString();
        }

        public static async Task<JsonElement> Receive(ClientWebSocket ws)
        {
            // A 1 MiB buffer holds a whole reply. The loop keeps appending fragments until
            // EndOfMessage.
            var buffer = new byte[1 << 20];
            int count = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), Timeout());
                count += result.Count;
            }
            while (!result.EndOfMessage);
            return JsonDocument.Parse(buffer.AsMemory(0, count)).RootElement;
        }

        public static Task Send(ClientWebSocket ws, object message)
        {
            return ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, Timeout());
        }

        public static CancellationToken Timeout()
        {
            // Each call gets a fresh 10-second limit, so a missing reply fails the test instead of
            // hanging it.
            return new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
        }

        // El puente responde a un cierre WebSocket cortando la conexión: los clientes se abortan
        public void Dispose()
        {
            // Disposing a ClientWebSocket aborts it without a close handshake.
            foreach (ClientWebSocket ws in clients) ws.Dispose();
            // mono runs the executable, so the whole process tree is killed. WaitForExit comes
            // before the folder delete so the process no longer uses the reader folder.
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
            process.Dispose();
            Directory.Delete(root, recursive: true);
        }
    }
}
