/*
 * Downloads a configured list of asset bundles once, then serves individual assets out of them
 * through callbacks. Init starts a coroutine that works through AssetBundleKeys in order. For each
 * key it builds a URL and version number, loads the bundle from cache or downloads it, and reports
 * progress to LoadingManager. It stops at the first error and finally hands the overall success
 * flag to OnEnd. GetAsset and GetAssetSprite read the bundle dictionary that this coroutine fills,
 * so they must be called only after Init has run.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class AssetBundleManager : Singleton<AssetBundleManager> {

    public string[] AssetBundleKeys;

    /// <summary>
    /// Bundles by key, created at the start of _Init; a key is present only if its bundle loaded
    /// without error.
    /// </summary>
    Dictionary<string, AssetBundle> abs;

    public string[] TargetAssets;

    /// <summary>
    /// Set only when every key loaded; after a failure it stays false, although bundles loaded
    /// before the failing key remain in abs.
    /// </summary>
    public bool BundlesPrepared = false;

    public void Init(UnityAction<bool> OnEnd) {
        StartCoroutine(_Init(OnEnd));
    }

    public static string CRYPT_PASS = "CRYPT_PASS_PLACEHOLDER";
    public const string FILE_TEXTURE = "texture";
    /// <summary>
    /// AssetBundleダウンロード
    /// </summary>
    IEnumerator _Init(UnityAction<bool> OnEnd) {
        
        // 一覧を取得する
        abs = new Dictionary<string, AssetBundle>();

        // 結果タグ
        bool result = true;

        // Keys are processed in array order, and the break below means keys after a failing one
        // are never attempted.
        foreach (string key in AssetBundleKeys) {

            // url 定義
            string url = AssetBundleDataPath(key);
            DebugHelper.L("ab url : " + url);

            // キャッシュストレージを全部消す
            if (DeployManager.IsAutoClearCache) {
                Caching.CleanCache();
            }

            // Keys outside the five listed in AssetVersionNumber get version 0.
            var version = AssetVersionNumber(key);

            LoadingManager.SetPercent(0f);

            // そもそもダウンロードしたの使える？
            DebugHelper.L("Load Asset " + url + " @ver:" + version);
            // Unity reuses the cached copy when one exists for this URL with the same version;
            // otherwise it downloads and caches it.
            WWW w = WWW.LoadFromCacheOrDownload(url, version);

            // Progress is polled once per frame until the request finishes.
            while (!w.isDone) {
                LoadingManager.SetPercent(w.progress);
                yield return null;
            }

            //ここでエラーの時
            if (string.IsNullOrEmpty(w.error)) {
                abs[key] = w.assetBundle;
            } else {
                Debug.LogWarning("AssetBundle Init Error!@" + key + "\n" + url + "\n" + w.error);
                result = false;
                break;

            }

            LoadingManager.SetPercent(1f);
            yield return null;
        }

        if (result) {
            BundlesPrepared = true;
        }

        // RunBoolReturn skips the call when OnEnd is null.
        AsyncManager.RunBoolReturn(OnEnd, result);
        
    }

    /// <summary>
    /// Prefixes the key, so "master" becomes "AB-master".
    /// </summary>
    public static string AssetSavePath(string key) {
        return "AB-" + key;
    }

    /// <summary>
    /// For example, "texture" returns DeployManager's version for that key, while "sound" returns
    /// 0.
    /// </summary>
    public int AssetVersionNumber(string key) {
        switch (key) {
            case "audio":
            case "lang":
            case "master":
            case "texture":
            case "prefab":
                return DeployManager.Values.AssetVersion(key);
            default:
                return 0;
        }
    }


    private string AssetBundleDataPath(string key) {
        // Outside the Android debug case, the result is ROOT, game version, platform name and key;
        // version "1.2.0", platform "iOS" and key "master" give ROOT + "1.2.0/iOS/master".
        var ROOT = "https://assets.example/game/v";
        if (UnityEngine.Application.platform == RuntimePlatform.Android && DeployManager.IsDebugMode) {
            // デバッグ中ははAndroidローカルをみる。
            return "file://" + UnityEngine.Application.dataPath + "/!AssetBundles/Android/" + key;
        }

        // v0.1.0/<data_path>/master
        return string.Format("{0}{1}/{2}/{3}", ROOT, DeployManager.CurrentGameVersion, DeployManager.PlatformName(), key);

    }


    /// <summary>
    /// asset names the bundle key and key names the entry inside it. Missing bundles or entries
    /// call OnEnd(false, null) immediately, while success arrives later from a coroutine.
    /// </summary>
    public static void GetAsset<T>(string asset, string key, System.Action<bool, T> OnEnd) where T : UnityEngine.Object{

        if (!Instance.abs.ContainsKey(asset)) {
            Debug.LogWarning("GetAsset Error! There is no Asset.:" + asset);
            OnEnd(false, default(T));
            return;
        }

        if (!Instance.abs[asset].Contains(key)) {
            Debug.LogWarning("GetAsset Error! There is no Data.:" + key + " @" + asset);
            OnEnd(false, default(T));
            return;
        }

        // The load runs asynchronously; the coroutine is started on Instance because this method
        // is static.
        var aq = Instance.abs[asset].LoadAssetAsync<T>(key);
        Instance.StartCoroutine(Instance._GetAsset<T>(aq, OnEnd));
    }

    /// <summary>
    /// ロード。ロード失敗時に落ちる
    /// </summary>
    /// <returns></returns>
    IEnumerator _GetAsset<T>(AssetBundleRequest req, System.Action<bool, T> OnEnd) where T : UnityEngine.Object{

        while(!req.isDone) {
            LoadingManager.SetPercent(req.progress);
            yield return null;
            
        }
        // The as cast yields null when the loaded object is not a T, which is reported as a
        // failure.
        var asset = req.asset as T;
        if(asset == null) {
            Debug.LogWarning("GetAsset Error! Failed to load asset.");
            OnEnd(false, default(T));
        } else {
            OnEnd(true, asset);
        }
    }


    /// <summary>
    /// Unlike GetAsset, this loads synchronously and calls OnEnd before returning. It only checks
    /// that the bundle exists, not the file.
    /// </summary>
    public static void GetAssetSprite(string asset, string file, string key, System.Action<bool, Sprite> OnEnd) {


        if (!Instance.abs.ContainsKey(asset)) {
            Debug.LogWarning("GetAssetSub Error! There is no Asset.:" + asset);
            OnEnd(false, null);
            return;
        }

        var allsprite = Instance.abs[asset].LoadAssetWithSubAssets<Sprite>(file);
        // Picks the sub-sprite whose name equals key exactly; Find returns null when none matches,
        // including when no sprites were loaded.
        var target = System.Array.Find(allsprite, (sprite) => {
            return sprite.name.Equals(key);
        });
        
        if(target == null) {
            Debug.LogWarning("GetAssetSub Error! Failed to load asset. :" + file);
            OnEnd(false, null);
        } else {
            OnEnd(true, target);
        }
    }


}
