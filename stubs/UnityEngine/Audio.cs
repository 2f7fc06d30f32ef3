// Часть заглушки движка Unity (stand-in for the Unity engine): звук. Ничего не звучит:
// что играет, с какой громкостью и до какого времени, хранится как данные.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;
        public float pitch = 1f;
        bool playing;
        float playEnd;
        float oneShotEnd;

        // Играет зацикленный клип, либо пока не прошла длина клипа (или разового звука).
        public bool isPlaying => (playing && clip != null && (loop || Time.time < playEnd)) || Time.time < oneShotEnd;

        public void Play()
        {
            playing = true;
            if (clip != null)
                playEnd = Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f);
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null)
                oneShotEnd = Mathf.Max(oneShotEnd, Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f));
        }
    }
}
