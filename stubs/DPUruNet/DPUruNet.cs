// SUSTITUTO del SDK DigitalPersona U.are.U (DPUruNet.dll) y de su lector U.are.U 4500.
// No es el SDK real: donde el lector está conectado, el DPUruNet.dll real lo reemplaza.
// El lector es la carpeta que indica la variable de entorno DPURUNET_READER_DIR, y cada
// archivo que se deja en ella es un toque del dedo: sus bytes son la imagen de la huella.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace DPUruNet
{
    public class Constants
    {
        public enum ResultCode { DP_SUCCESS, DP_FAILURE, DP_DEVICE_FAILURE }
        public enum CapturePriority { DP_PRIORITY_EXCLUSIVE }
        public enum CaptureProcessing { DP_IMG_PROC_DEFAULT }

        public class Formats
        {
            public enum Fid { ANSI }
            public enum Fmd { ANSI }
        }
    }

    public class ReaderCollection : List<Reader>
    {
        // Un lector si la carpeta existe, ninguno si no
        public static ReaderCollection GetReaders()
        {
            ReaderCollection readers = new ReaderCollection();
            string folder = Environment.GetEnvironmentVariable("DPURUNET_READER_DIR");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                readers.Add(new Reader(folder));
            }
            return readers;
        }
    }

    public class ReaderDescription
    {
        public string Name { get; internal set; }
    }

    public class Capabilities
    {
        public int[] Resolutions { get; internal set; }
    }

    public class Reader : IDisposable
    {
        private readonly string folder;
        private volatile bool cancelled;

        internal Reader(string folder)
        {
            this.folder = folder;
            Description = new ReaderDescription { Name = "Lector simulado DPUruNet (carpeta " + Path.GetFullPath(folder) + ")" };
            Capabilities = new Capabilities { Resolutions = new[] { 500 } };
        }

        public ReaderDescription Description { get; private set; }
        public Capabilities Capabilities { get; private set; }

        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            return Directory.Exists(folder) ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_DEVICE_FAILURE;
        }

        // Espera un toque: toma el archivo más antiguo de la carpeta, lo lee como imagen y lo borra
        public CaptureResult Capture(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int timeout, int resolution)
        {
            // The timeout and resolution arguments are ignored here: this waits until
            // CancelCapture, Dispose or removal of the folder, whereas the real Capture returns
            // once timeout milliseconds pass.
            cancelled = false;
            while (!cancelled && Directory.Exists(folder))
            {
                FileInfo touch = new DirectoryInfo(folder).GetFiles()
                    .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault();
                if (touch == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                byte[] image = File.ReadAllBytes(touch.FullName);
                touch.Delete();
                return new CaptureResult(Constants.ResultCode.DP_SUCCESS, new Fid(image));
            }
            // Captura cancelada o lector desconectado (la carpeta ya no existe)
            return new CaptureResult(cancelled ? Constants.ResultCode.DP_FAILURE : Constants.ResultCode.DP_DEVICE_FAILURE, null);
        }

        public void CancelCapture()
        {
            cancelled = true;
        }

        public void Dispose()
        {
            cancelled = true;
        }
    }

    public class DataResult<T>
    {
        public DataResult(Constants.ResultCode resultCode, T data)
        {
            ResultCode = resultCode;
            Data = data;
        }

        public Constants.ResultCode ResultCode { get; private set; }
        public T Data { get; private set; }
    }

    public class CaptureResult : DataResult<Fid>
    {
        public CaptureResult(Constants.ResultCode resultCode, Fid data) : base(resultCode, data) { }
    }

    public class CompareResult
    {
        public CompareResult(Constants.ResultCode resultCode, int score)
        {
            ResultCode = resultCode;
            Score = score;
        }

        public Constants.ResultCode ResultCode { get; private set; }
        public int Score { get; private set; }
    }

    // Imagen de la huella tal como la entrega el lector
    public class Fid
    {
        internal readonly byte[] Bytes;

        internal Fid(byte[] bytes)
        {
            Bytes = bytes;
        }
    }

    // Plantilla de minucias: aquí, un resumen de tamaño fijo de la imagen
    public class Fmd
    {
        internal readonly byte[] Bytes;

        internal Fmd(byte[] bytes)
        {
            Bytes = bytes;
        }

        public static string SerializeXml(Fmd fmd)
        {
            return "<Fmd>" + Convert.ToBase64String(fmd.Bytes) + "</Fmd>";
        }

        // Lanza una excepción si el texto no es un documento <Fmd>
        public static Fmd DeserializeXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            if (doc.DocumentElement.Name != "Fmd")
            {
                throw new FormatException("El documento no es una plantilla Fmd.");
            }
            return new Fmd(Convert.FromBase64String(doc.DocumentElement.InnerText));
        }
    }

    public static class FeatureExtraction
    {
        // Una imagen vacía no tiene minucias; de cualquier otra sale el SHA-256 de sus bytes
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            if (fid.Bytes.Length == 0)
            {
                return new DataResult<Fmd>(Constants.ResultCode.DP_FAILURE, null);
            }
            using (SHA256 sha = SHA256.Create())
            {
                return new DataResult<Fmd>(Constants.ResultCode.DP_SUCCESS, new Fmd(sha.ComputeHash(fid.Bytes)));
            }
        }
    }

    public static class Comparison
    {
        // Disimilitud en la escala del SDK: 0 si las plantillas son iguales, int.MaxValue (sin coincidencia) si no
        public static CompareResult Compare(Fmd fmd1, int view1, Fmd fmd2, int view2)
        {
            // Any byte difference scores int.MaxValue, so two touches match only when their files
            // are identical; the real SDK compares minutiae and returns graded dissimilarities.
            int score = fmd1.Bytes.SequenceEqual(fmd2.Bytes) ? 0 : int.MaxValue;
            return new CompareResult(Constants.ResultCode.DP_SUCCESS, score);
        }
    }
}
