// Part of the plain Unity engine stand-in (stubs/UnityEngine), written from the game's calls: the
// upload and download handlers of a web request. A download handler is given the body in chunks, on
// the frame thread, as it streams in.
using System;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        internal byte[] data;

        public string contentType { get; set; }

        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal virtual int ChunkSize => 16384;

        /// <summary>Takes the next chunk of the body; false stops the request.</summary>
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        /// <summary>Called once the whole body has arrived.</summary>
        protected virtual void CompleteContent() { }

        internal bool Receive(byte[] data, int dataLength) => ReceiveData(data, dataLength);
        internal void Complete() => CompleteContent();

        public void Dispose() { }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        private readonly int chunkSize;

        /// <summary>The body is handed over in chunks of at most the buffer's length.</summary>
        public DownloadHandlerScript(byte[] preallocatedBuffer) { chunkSize = preallocatedBuffer.Length; }

        internal override int ChunkSize => chunkSize;
    }

    /// <summary>The game never reads the body back, so it is taken and dropped.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>No audio is decoded: the body is dropped and the clip is blank.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { }

        public bool streamAudio { get; set; }
        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAudioClip)www.downloadHandler;
            return handler.clip ??= AudioClip.Create("", 1, 1, 44100, false);
        }
    }
}
