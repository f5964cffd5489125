// Stand-ins for Plugin.Vibrate, Plugin.SimpleAudioPlayer and Plugin.EmbeddedResource. There is no
// vibration motor or speaker here: those two say on the console what the device would do.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Plugin.Vibrate
{
    public interface IVibrate
    {
        void Vibration(TimeSpan? vibrateSpan = null);
    }

    public static class CrossVibrate
    {
        public static IVibrate Current { get; } = new Motor();

        class Motor : IVibrate
        {
            /// <summary>
            /// Ignores vibrateSpan and only prints a line, unlike Plugin.Vibrate, which vibrates
            /// the device for that span.
            /// </summary>
            public void Vibration(TimeSpan? vibrateSpan = null)
            {
                Console.WriteLine("(the device vibrates)");
            }
        }
    }
}

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;
        bool Load(Stream audioStream);
        void Play();
        void Stop();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new Speaker();

        class Speaker : ISimpleAudioPlayer
        {
            long length;

            public event EventHandler PlaybackEnded;

            public bool Load(Stream audioStream)
            {
                length = audioStream?.Length ?? 0;
                return audioStream != null;
            }

            public void Play()
            {
                Console.WriteLine("(the speaker plays a sound of {0} bytes)", length);
                // Raises PlaybackEnded at once on a pool thread, unlike the real player, which
                // raises it when playback finishes.
                ThreadPool.QueueUserWorkItem(_ => PlaybackEnded?.Invoke(this, EventArgs.Empty));
            }

            public void Stop() { }

            public void Dispose() { }
        }
    }
}

namespace Plugin.EmbeddedResource
{
    public static class ResourceLoader
    {
        /// <summary>The assembly's manifest resource whose name ends with the given name.</summary>
        public static Stream GetEmbeddedResourceStream(Assembly assembly, string resourceFileName)
        {
            var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase));
            return assembly.GetManifestResourceStream(name);
        }
    }
}
