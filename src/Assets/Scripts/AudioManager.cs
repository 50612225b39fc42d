/*
 * Plays looping background music and one-shot sound effects, with both volumes persisted in
 * PlayerPrefs. Each music track is an AudioSource component added to the singleton's object. A new
 * track fades in over one second while looping ones fade out. A source being faded out stops
 * looping, which is how IsPlayingBGM and StopBGM tell the current track from departing ones. Sound
 * effects come from AttachedSEClips or the "audio" bundle, play on temporary GameObjects, and a
 * 0.3-second cooldown per clip name drops rapid repeats.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class AudioManager : Singleton<AudioManager> {

    float Check = 0f;
    public static float BGMVolume {
        get {
            // The first read stores the default 0.5, so later reads always find the key.
            if(!PlayerPrefs.HasKey("BGMVolume")) {
                PlayerPrefs.SetFloat("BGMVolume", 0.5f);
            }
            return PlayerPrefs.GetFloat("BGMVolume");
        }
        set {
            PlayerPrefs.SetFloat("BGMVolume", value);
            // Unlike SEVolume, which only affects effects started later, this setter also applies
            // at once to every existing source.
            SetBGMVolume(value);
        }
    }
    public static float SEVolume {
        get {
            if (!PlayerPrefs.HasKey("SEVolume")) {
                PlayerPrefs.SetFloat("SEVolume", 0.5f);
            }
            return PlayerPrefs.GetFloat("SEVolume");
        }
        set {
            PlayerPrefs.SetFloat("SEVolume", value);
        }
    }

    public AudioClip[] AttachedSEClips;

    /// <summary>
    /// Clip name to cooldown; only the presence of the key matters, and a delayed action removes it
    /// 0.3 seconds after playback starts.
    /// </summary>
    static Dictionary<string, float> RecentPlayedSE = new Dictionary<string, float>();

    /// <summary>
    /// While Check is positive it counts down. On reaching zero, every looping source except the
    /// last AudioSource component fades out, leaving one looping track.
    /// </summary>
    void Update() {
        if (Check > 0f) {
            Check -= Time.deltaTime;
            if (Check <= 0f) {
                Check = 0f;
                var c = Instance.GetComponents<AudioSource>().Length;
                if (c > 1) {
                    foreach (AudioSource a in Instance.GetComponents<AudioSource>().Take(c - 1)) {
                        if (a.loop) {
                            Instance.StartCoroutine(FadeOutBGM(a));
                        }
                    }
                }
            }
        }
    }

    public static void PlayBGM(string key) {
        // Returns when the same clip is already looping, so repeated calls do not restart the
        // track.
        if (Singleton<AudioManager>.Instance.IsPlayingBGM(key)) {
            return;
        }
        AssetBundleManager.GetAsset<AudioClip>("audio", key, (r, ac) => {
            if (!r) {
                Debug.LogError("PlayBgm Error! @" + key);
                return;
            }

            try {
                // Old tracks are stopped only after the new clip has loaded, so music continues
                // during the load, and both fades then overlap for one second.
                StopBGM();
                var newsource = Instance.gameObject.AddComponent<AudioSource>();
                newsource.clip = ac;
                // Starts silent; FadeInBGM raises it to BGMVolume.
                newsource.volume = 0f;
                newsource.loop = true;
                newsource.Play();
                Instance.StartCoroutine(FadeInBGM(newsource));

            } catch (Exception e) {
                Debug.LogWarning(e.ToString());
            }


        });

    }

    public bool IsPlayingBGM(string key) {
        foreach(AudioSource sources in Instance.GetComponents<AudioSource>()) {
            // a source fading out (no longer looping) is on its way out
            if(sources.clip == null || !sources.loop) {
                continue;
            }
            if(sources.clip.name == key) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// BGM停止
    /// </summary>
    public static void StopBGM() {
        foreach (AudioSource sources in Instance.GetComponents<AudioSource>()) {
            if (sources.loop) {
                Instance.StartCoroutine(FadeOutBGM(sources));
            }
        }
    }

    public static void SetBGMVolume(float value) {
        foreach (AudioSource source in Instance.GetComponents<AudioSource>()) {
            // A setting of 0 stops audible sources, and a positive setting restarts sources that
            // were at volume 0.
            if(source.volume > 0f && value == 0f) {
                source.Stop();
            }
            if(source.volume == 0f && value > 0f) {
                source.Play();
            }
            source.volume = value;
        }
    }

    /// <summary>
    /// SE再生
    /// </summary>
    public static void PlaySE(string key) {

        // 直近0.3秒以内に再生されたクリップはスルー
        if(RecentPlayedSE.ContainsKey(key)) {
            return;
        }

        AudioClip asset = null;
        var ac = Instance.AttachedSEClips;
        // データにあらかじめ入ってるならそれを再生する。
        for(var i = 0; i < ac.Length; i ++) {
            // Clips attached in the inspector are matched by name first, avoiding a bundle load.
            if(ac[i].name == key) {
                asset = ac[i];
                break;
            }
        }

        if(asset == null) {
            // The bundle path is asynchronous, and the cooldown is only recorded in _PlaySe, so
            // two calls made before the load completes can both play.
            AssetBundleManager.GetAsset<AudioClip>("audio", key, _PlaySe);
        } else {
            _PlaySe(true, asset);
        }
  
    }

    static void _PlaySe(bool canplay, AudioClip ac) {
        if (!canplay) {
            Debug.LogError("PlaySE Error!");
            return;
        }

        try {

            GameObject go = new GameObject();
            go.name = "SE";
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = ac;
            source.volume = SEVolume;
            go.transform.position = Singleton<AudioManager>.Instance.transform.position;
            source.Play();

            // The cooldown is keyed by the clip's own name, which PlaySE compares against its key
            // argument.
            RecentPlayedSE[ac.name] = 0.3f;

            AsyncManager.AddDelayedAction(0.3f, () => {
                if(RecentPlayedSE.ContainsKey(ac.name)) {
                    RecentPlayedSE.Remove(ac.name);
                }
            });

            // The temporary object is destroyed 0.1 seconds after the clip's length has elapsed.
            AsyncManager.AddDelayedAction(ac.length + 0.1f, () => {
                Destroy(go);
            });

        } catch (Exception e) {
            Debug.LogWarning(e.ToString());
        }
    }

    public static IEnumerator FadeOutBGM(AudioSource source) {
        // Clearing loop first marks the source as leaving, so IsPlayingBGM and StopBGM skip it
        // during the fade.
        source.loop = false;
        var StartTime = Time.realtimeSinceStartup;
        var DefaultVolume = source.volume;
        while (Time.realtimeSinceStartup < StartTime + 1f) {
            var PassTime = Time.realtimeSinceStartup - StartTime;
            // Linear fade over one second of real time, unaffected by timeScale; starting at 0.5,
            // the volume is 0.375 after 0.25 seconds.
            source.volume = DefaultVolume * (1 - PassTime);
            yield return null;
        }

        Destroy(source);
        yield break;
    }

    public static IEnumerator FadeInBGM(AudioSource source) {
        var StartTime = Time.realtimeSinceStartup;
        // The target is read once, so volume changes made during the fade apply only to later
        // tracks.
        var TargetVolume = BGMVolume;
        while (Time.realtimeSinceStartup < StartTime + 1f) {
            var PassTime = Time.realtimeSinceStartup - StartTime;
            source.volume = TargetVolume * PassTime;
            yield return null;
        }

        // The loop exits just short of one second, so the exact target is set afterwards; with a
        // target of 0.5 the volume passes 0.25 at the half-second mark.
        source.volume = TargetVolume;
        yield break;

    }


}
