/*
 * Runs a local bridge between a fingerprint reader, driven through DPUruNet, and browser pages on
 * the same machine, using a hand-written WebSocket server on loopback port 8080. Main starts the
 * listener thread, opens the first reader in exclusive mode, then idles until isRunning goes
 * false. A separate capture thread turns each accepted fingerprint image into an ANSI template,
 * serializes it to XML, Base64-encodes it and broadcasts it to the connected clients. Each client
 * has its own thread that performs the handshake, registers in the shared list under clientLock,
 * and answers VERIFY_MATCH requests with the id whose stored template scores lowest against a
 * target template.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using DPUruNet;

namespace UruNetBridge
{
    class Program
    {
        /// <summary>
        /// Set by the server thread. Main stops it on shutdown, which makes the blocking
        /// AcceptTcpClient throw and ends the accept loop through the SocketException catch.
        /// </summary>
        private static TcpListener wsListener;
        /// <summary>
        /// Written by InitializeReader, possibly on a timer thread, and read by CaptureLoop and
        /// Main. It is assigned before Open is called, so it is non-null even when opening fails.
        /// </summary>
        private static Reader currentReader;
        /// <summary>
        /// Guards the main, capture, accept and client loops and the retry timer callback; each
        /// stops repeating once this is false.
        /// </summary>
        private static bool isRunning = true;
        
        // Lista de clientes web conectados
        private static List<TcpClient> connectedClients = new List<TcpClient>();
        /// <summary>
        /// Guards connectedClients. Client threads add and remove entries, while the capture thread
        /// iterates the list in BroadcastFingerprint.
        /// </summary>
        private static readonly object clientLock = new object();

        [STAThread]
        static void Main(string[] args)
        {
            // UTF-8 output lets the accented Spanish console messages print correctly.
            Console.OutputEncoding = Encoding.UTF8;
            Console.WriteLine("==========================================================");
            Console.WriteLine("  MOTOR BIOMÉTRICO LOCAL - DigitalPersona SDK (DPUruNet)  ");
            Console.WriteLine("==========================================================");

            // 1. Iniciar servidor WebSocket en un hilo independiente
            Thread wsThread = new Thread(StartWebSocketServer) { IsBackground = true };
            // The server starts before the reader, so pages can connect while no reader is
            // attached and the retry timer is still polling.
            wsThread.Start();

            // 2. Iniciar el lector
            InitializeReader();

            // 3. Mantener vivo el programa
            Console.WriteLine("\n[INFO] Puente activo. (Bucle EXCLUSIVO Síncrono)");
            // Main only polls here; capture and network work run on background threads, which end
            // with the process once Main returns.
            while (isRunning)
            {
                Thread.Sleep(100);
            }

            if (currentReader != null)
            {
                // Cancels a capture that may be blocked in CaptureLoop before the reader is
                // disposed.
                currentReader.CancelCapture();
                currentReader.Dispose();
            }
            if (wsListener != null) wsListener.Stop();
        }

        /// <summary>
        /// Opens the first reader found and starts CaptureLoop on a background thread. With no
        /// reader, it sets a timer that polls every 3000 ms and calls InitializeReader again once
        /// one appears, so this method may run on a timer thread. If Open does not return
        /// DP_SUCCESS, it logs and returns without starting capture and without retrying.
        /// </summary>
        private static void InitializeReader()
        {
            try
            {
                ReaderCollection readers = ReaderCollection.GetReaders();
                if (readers.Count == 0)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[AVISO] No se encontró ningún lector conectado. Conecta el U.are.U 4500...");
                    Console.ResetColor();
                    
                    // Reintentar cada 3 segundos si no hay lector conectado
                    Timer retryTimer = null;
                    // retryTimer is declared before it is assigned so the callback can dispose its
                    // own timer once a reader appears or the program stops.
                    retryTimer = new Timer(delegate (object state) {
                        if (!isRunning) {
                            retryTimer.Dispose();
                            return;
                        }
                        readers = ReaderCollection.GetReaders();
                        if (readers.Count > 0) {
                            retryTimer.Dispose();
                            InitializeReader();
                        }
                    }, null, 3000, 3000);
                    return;
                }

                // Only index 0 is used when several readers are attached.
                currentReader = readers[0];
                // Exclusive priority asks for sole use of the reader; if that is refused, the
                // result is not DP_SUCCESS and the error branch below is taken.
                Constants.ResultCode result = currentReader.Open(Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE);
                
                if (result != Constants.ResultCode.DP_SUCCESS)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"[ERROR] Fallo al abrir el lector en modo EXCLUSIVO: {result}");
                    Console.ResetColor();
                    return;
                }

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine($"[OK] Lector activado (Modo Exclusivo): {currentReader.Description.Name}");
                Console.ResetColor();

                // Iniciar el bucle de captura síncrono en su propio hilo
                Thread captureThread = new Thread(CaptureLoop) { IsBackground = true };
                captureThread.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[EXCEPCION] {ex.Message}");
            }
        }

        /// <summary>
        /// Blocks on a capture, and on success extracts an ANSI template and broadcasts it. A
        /// failed result code waits 1000 ms, an exception waits 2000 ms, and a successful broadcast
        /// waits 1500 ms before the next capture. A failed extraction loops straight back to
        /// Capture.
        /// </summary>
        private static void CaptureLoop()
        {
            Console.WriteLine("[DEBUG] Bucle de captura EXCLUSIVO síncrono iniciado.");
            while (isRunning && currentReader != null)
            {
                try
                {
                    // Captures at the first resolution the reader lists in its capabilities.
                    CaptureResult captureResult = currentReader.Capture(
                        Constants.Formats.Fid.ANSI, 
                        Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT, 
                        -1,
                        currentReader.Capabilities.Resolutions[0]
                    );

                    if (captureResult.ResultCode != Constants.ResultCode.DP_SUCCESS)
                    {
                        Console.WriteLine($"[SDK AVISO] Captura fallida o rechazada. Code: {captureResult.ResultCode}");
                        Thread.Sleep(1000);
                        continue;
                    }

                    if (captureResult.Data != null)
                    {
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine("\n[HUELLA CAPTURADA] ¡Se ha tocado el sensor!");
                        Console.ResetColor();

                        DataResult<Fmd> fmdResult = FeatureExtraction.CreateFmdFromFid(captureResult.Data, Constants.Formats.Fmd.ANSI);
                        
                        if (fmdResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
                        {
                            string xml = Fmd.SerializeXml(fmdResult.Data);
                            // The template travels as XML turned into UTF-8 bytes and then Base64,
                            // so it fits inside a JSON string; ProcessFrontendMessage reverses the
                            // same three steps.
                            string fmdBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
                            
                            Console.WriteLine(" -> Plantilla generada exitosamente. Emitiendo por WebSocket...");
                            BroadcastFingerprint(fmdBase64);
                            
                            // Evitar escaneos consecutivos inmediatos
                            Thread.Sleep(1500);
                        }
                        else
                        {
                            Console.WriteLine($"[ERROR] No se pudo extraer minucias: {fmdResult.ResultCode}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR Captura] {ex.Message}");
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Builds the JSON by concatenation; the Base64 alphabet and the "o" round-trip timestamp
        /// contain no quote or backslash characters. clientLock is held for the whole loop, so
        /// clients cannot join or leave mid-send. A write that throws for one client is swallowed,
        /// and the remaining clients are still tried.
        /// </summary>
        private static void BroadcastFingerprint(string templateBase64)
        {
            string jsonMessage = "{\"type\":\"FINGERPRINT_CAPTURED\"," +
                                 "\"device\":\"U.are.U 4500 (DPUruNet)\"," +
                                 "\"template\":\"" + templateBase64 + "\"," +
                                 "\"timestamp\":\"" + DateTime.UtcNow.ToString("o") + "\"}";

            lock (clientLock)
            {
                foreach (var client in connectedClients)
                {
                    try
                    {
                        if (client.Connected)
                        {
                            NetworkStream stream = client.GetStream();
                            SendWsText(stream, jsonMessage);
                        }
                    }
                    catch { }
                }
            }
        }

        // ================= SERVIDOR WEBSOCKET =================

        private static void StartWebSocketServer()
        {
            try
            {
                // Bound to the loopback address, so the socket accepts connections only from this
                // machine.
                wsListener = new TcpListener(IPAddress.Loopback, 8080);
                wsListener.Start();
                Console.WriteLine("[WS] Servidor WebSocket escuchando en ws://localhost:8080");

                while (isRunning)
                {
                    // Blocks until a client connects; each connection gets its own background
                    // thread, so the accept loop does not wait on any one client.
                    TcpClient client = wsListener.AcceptTcpClient();
                    Thread clientThread = new Thread(() => HandleClient(client));
                    clientThread.IsBackground = true;
                    clientThread.Start();
                }
            }
            catch (SocketException)
            {
                // Server stopped
            }
            catch (Exception ex)
            {
                Console.WriteLine("[WS ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the opening HTTP request with a single Read of at most 8192 bytes. Only GET
        /// requests that pass IsLocalOrigin are upgraded; others are closed without any HTTP
        /// response. After the upgrade it loops reading frames and dispatches the non-empty ones.
        /// The finally block removes the client from the shared list and closes it in every exit
        /// path.
        /// </summary>
        private static void HandleClient(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[8192];
                int bytesRead = stream.Read(buffer, 0, buffer.Length);
                string request = Encoding.UTF8.GetString(buffer, 0, bytesRead);

                // Solo se aceptan páginas de este equipo: otra web abierta en el navegador no recibe huellas
                if (request.StartsWith("GET") && IsLocalOrigin(request))
                {
                    // Handshake
                    DoHandshake(stream, request);

                    lock (clientLock)
                    {
                        // Clients are registered only after the handshake, so broadcasts go only
                        // to sockets already speaking WebSocket.
                        connectedClients.Add(client);
                    }
                    Console.WriteLine("[WS] Navegador web conectado correctamente.");
                    // Sent straight after the handshake; it reports connected as true without
                    // checking currentReader.
                    SendWsText(stream, "{\"type\":\"SENSOR_STATUS\",\"connected\":true,\"device\":\"U.are.U 4500 (DPUruNet)\"}");

                    // Keep client connection alive and listen to client commands
                    while (isRunning && client.Connected)
                    {
                        string msg = ReadWsText(stream);
                        if (msg == null) break; // El navegador cerró la conexión
                        if (!string.IsNullOrEmpty(msg))
                        {
                            ProcessFrontendMessage(stream, msg);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                lock (clientLock)
                {
                    connectedClients.Remove(client);
                }
                try { client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Acts only on VERIFY_MATCH and ignores other types. It expects targetTemplate as Base64
        /// and dbTemplates as an array of objects with id and template, which JavaScriptSerializer
        /// yields as an ArrayList of dictionaries. Entries that fail to decode or compare are
        /// skipped. The lowest score wins, and on ties the earlier entry stays. A missing key or
        /// wrong shape throws into the outer catch, which logs and sends no reply.
        /// </summary>
        private static void ProcessFrontendMessage(NetworkStream stream, string jsonMsg)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Raises the serializer's default 2,097,152-character limit so a request carrying
                // many Base64 templates can still be parsed.
                serializer.MaxJsonLength = 50000000;
                Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(jsonMsg);

                if (data.ContainsKey("type") && data["type"].ToString() == "VERIFY_MATCH")
                {
                    string targetTemplate = data["targetTemplate"].ToString();
                    ArrayList dbTemplates = (ArrayList)data["dbTemplates"];

                    Console.WriteLine($"\n[MATCH ENGINE] Petición de verificación recibida. Comparando con {dbTemplates.Count} huellas...");

                    // Deserializar huella del lector actual
                    byte[] targetBytes = Convert.FromBase64String(targetTemplate);
                    string targetXml = Encoding.UTF8.GetString(targetBytes);
                    Fmd targetFmd = Fmd.DeserializeXml(targetXml);

                    string matchedId = null;
                    // A score must be strictly below this starting value for an id to be reported.
                    // For example, entries scoring 500 and 120 return the id scored 120; if every
                    // score is at or above the start value, the reply says no match.
                    int bestScore = 21474; // Valor muy alto para comparaciones

                    foreach (object obj in dbTemplates)
                    {
                        Dictionary<string, object> item = (Dictionary<string, object>)obj;
                        string id = item["id"].ToString();
                        string tplBase64 = item["template"].ToString();

                        try
                        {
                            byte[] bytes = Convert.FromBase64String(tplBase64);
                            string xml = Encoding.UTF8.GetString(bytes);
                            Fmd fmd = Fmd.DeserializeXml(xml);

                            // Both templates are compared at view index 0.
                            CompareResult matchResult = Comparison.Compare(targetFmd, 0, fmd, 0);
                            if (matchResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
                            {
                                // En el SDK de Digital Persona, el score es una distancia, 
                                // se busca la más pequeña (más cercana a 0).
                                if (matchResult.Score < bestScore)
                                {
                                    bestScore = matchResult.Score;
                                    matchedId = id;
                                }
                            }
                        }
                        catch (Exception) { }
                    }

                    if (matchedId != null)
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine($"[MATCH ENGINE] ¡Coincidencia Encontrada! ID: {matchedId} (Score: {bestScore})");
                        Console.ResetColor();
                        // matchedId is inserted into the JSON exactly as the client sent it.
                        SendWsText(stream, "{\"type\":\"MATCH_RESULT\",\"success\":true,\"matchedId\":\"" + matchedId + "\"}");
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[MATCH ENGINE] No se encontró ninguna coincidencia en la base de datos.");
                        Console.ResetColor();
                        SendWsText(stream, "{\"type\":\"MATCH_RESULT\",\"success\":false,\"error\":\"Huella no reconocida.\"}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WS JSON ERROR] {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the Sec-WebSocket-Key header by case-sensitive prefix and appends the fixed GUID
        /// defined by the WebSocket protocol. It then sends the Base64 SHA-1 of that string as
        /// Sec-WebSocket-Accept. If the header is absent, swk stays empty and the accept value is
        /// computed from the GUID alone.
        /// </summary>
        private static void DoHandshake(NetworkStream stream, string request)
        {
            string swk = "";
            string[] lines = request.Split('\n');
            foreach (var line in lines)
            {
                if (line.StartsWith("Sec-WebSocket-Key:"))
                {
                    // 18 is the length of "Sec-WebSocket-Key:". Trim also removes the '\r' left by
                    // splitting on '\n'.
                    swk = line.Substring(18).Trim();
                    break;
                }
            }

            string guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            string acceptKey = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(swk + guid)));

            string response = "HTTP/1.1 101 Switching Protocols\r\n" +
                              "Upgrade: websocket\r\n" +
                              "Connection: Upgrade\r\n" +
                              "Sec-WebSocket-Accept: " + acceptKey + "\r\n\r\n";

            byte[] responseBytes = Encoding.UTF8.GetBytes(response);
            stream.Write(responseBytes, 0, responseBytes.Length);
        }

        // Los navegadores envían Origin; un cliente sin Origin no es una página web
        private static bool IsLocalOrigin(string request)
        {
            foreach (var line in request.Split('\n'))
            {
                if (line.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                {
                    Uri origin;
                    // 7 is the length of "Origin:".
                    return Uri.TryCreate(line.Substring(7).Trim(), UriKind.Absolute, out origin) && origin.IsLoopback;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one frame: two header bytes, then a 16-bit or 64-bit big-endian length when the
        /// 7-bit length is 126 or 127, then a 4-byte mask when the mask bit is set, then the
        /// payload. It returns null when the peer closed before sending a header, and throws on a
        /// close frame (opcode 8), which ends HandleClient's loop through its catch. The FIN bit is
        /// not checked, so each frame is returned as its own string.
        /// </summary>
        private static string ReadWsText(NetworkStream stream)
        {
            byte[] buffer = new byte[1048576];
            int bytesRead = stream.Read(buffer, 0, 2);
            if (bytesRead == 0) return null;

            bool isMasked = (buffer[1] & 0x80) != 0;
            int opcode = buffer[0] & 0x0F;

            if (opcode == 8) throw new Exception("Client closed connection");

            // The low seven bits hold the length directly for payloads under 126 bytes; 126 and
            // 127 are markers for the longer forms below.
            ulong length = (ulong)(buffer[1] & 0x7F);

            if (length == 126)
            {
                stream.Read(buffer, 2, 2);
                // For example, bytes 0x01 and 0x2C give 256 + 44 = 300.
                length = (ulong)((buffer[2] << 8) + buffer[3]);
            }
            else if (length == 127)
            {
                stream.Read(buffer, 2, 8);
                length = 0;
                for (int b = 2; b < 10; b++)
                {
                    length = (length << 8) | buffer[b];
                }
            }

            byte[] masks = new byte[4];
            if (isMasked)
            {
                stream.Read(masks, 0, 4);
            }

            byte[] payload = new byte[length];
            int totalRead = 0;
            while (totalRead < (int)length)
            {
                // Read can return fewer bytes than requested, so it repeats until the full payload
                // length has arrived.
                totalRead += stream.Read(payload, totalRead, (int)length - totalRead);
            }

            if (isMasked)
            {
                for (int i = 0; i < payload.Length; i++)
                {
                    // Unmasking XORs payload byte i with mask byte i % 4, so bytes 0, 4, 8 and so
                    // on share the first mask byte.
                    payload[i] = (byte)(payload[i] ^ masks[i % 4]);
                }
            }

            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// Writes one unmasked text frame, where 0x81 is the FIN bit plus the text opcode. Payloads
        /// under 126 bytes put the length in the second byte. Payloads up to 65535 bytes use marker
        /// 126 and a two-byte big-endian length; for example, 300 bytes gives 0x7E 0x01 0x2C.
        /// Larger messages return without writing anything and without reporting it.
        /// </summary>
        private static void SendWsText(NetworkStream stream, string text)
        {
            byte[] msgBytes = Encoding.UTF8.GetBytes(text);
            byte[] frame;

            if (msgBytes.Length < 126)
            {
                frame = new byte[2 + msgBytes.Length];
                frame[0] = 0x81;
                frame[1] = (byte)msgBytes.Length;
                Array.Copy(msgBytes, 0, frame, 2, msgBytes.Length);
            }
            else if (msgBytes.Length <= 65535)
            {
                frame = new byte[4 + msgBytes.Length];
                frame[0] = 0x81;
                frame[1] = 126;
                frame[2] = (byte)((msgBytes.Length >> 8) & 0xFF);
                frame[3] = (byte)(msgBytes.Length & 0xFF);
                Array.Copy(msgBytes, 0, frame, 4, msgBytes.Length);
            }
            else
            {
                // Enviando hasta 65KB para huellas
                return;
            }

            stream.Write(frame, 0, frame.Length);
        }
    }
}
