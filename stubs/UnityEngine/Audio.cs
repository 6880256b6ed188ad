// Stand-in for the Unity engine's audio types: clips whose load state, load type, length, samples and
// channels are set by their creator and whose data LoadAudioData loads, and the audio components.
namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        public AudioDataLoadState loadState { get; set; }
        public AudioClipLoadType loadType { get; set; }
        public float length { get; set; }
        public int samples { get; set; }
        public int channels { get; set; } = 1;

        public bool LoadAudioData()
        {
            if (loadState == AudioDataLoadState.Unloaded) loadState = AudioDataLoadState.Loaded;
            return loadState == AudioDataLoadState.Loaded;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
    }

    public class AudioListener : Behaviour { }
    public class AudioLowPassFilter : Behaviour { }
    public class AudioHighPassFilter : Behaviour { }
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
    public class AudioDistortionFilter : Behaviour { }
    public class AudioChorusFilter : Behaviour { }
}
