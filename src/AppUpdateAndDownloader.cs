/*
 * Keeps local game resources in sync with a remote file store, driven by plain-text manifests
 * whose lines have the form "relativePath|md5". OnExtractResource copies the bundled base files
 * from streaming assets into persistentDataPath once per resource version. OnUpdateResource
 * updates an installed app, and DownloadNextApp installs a sub-app. Both compare manifest hashes
 * with the local files, pull changed files through the shared _DownLoad coroutine, and only then
 * write the new manifest. Only one download runs at a time: _fs, _request, _isDownloading and
 * _isError are shared, CancelDownload resets them, and callers poll _isError after each _DownLoad
 * step.
 */
using LuaFramework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 礼包管理器,游戏大厅切换为子游戏游戏时，使用礼包管理器去负载资源是否已经有了
/// </summary>
public sealed class AppUpdateAndDownloader : MonoBehaviour
{
    /// <summary>
    /// The single live instance; Awake sets it, and any later copy of the component destroys its
    /// own GameObject.
    /// </summary>
    static AppUpdateAndDownloader m_instance;

    /// <summary>
    /// Creates the host GameObject on first access. AddComponent runs Awake at once, and Awake
    /// assigns m_instance, so the getter returns that same component.
    /// </summary>
    public static AppUpdateAndDownloader Instance
    {
        get {
            if(m_instance == null)
            {
                GameObject go = new GameObject();
                m_instance = go.AddComponent<AppUpdateAndDownloader>();
            }
            return m_instance;
        }
    }
    /// <summary>
    /// Lets callers test for the instance without the side effect of creating one through Instance.
    /// </summary>
    public static bool IsInited()
    {
        return m_instance != null;
    }
    /// <summary>
    /// Shared callbacks for every operation on this object. OnComplete and OnFail receive an app
    /// name, "mainapp" or "luaframework", so one subscriber can tell which operation finished.
    /// </summary>
    public Action<float> OnProgress;
    public Action<string> OnComplete;
    public Action<string> OnFail;
    public Action OnNoUpdate;

    /// <summary>
    /// The sub-app being downloaded. DownloadNextApp and the failure path of _DownLoad report this
    /// name to OnFail and OnComplete.
    /// </summary>
    private string _currentSonApp;

    /// <summary>
    /// Prefix for every remote object path. Awake extends it to "android/test/" or
    /// "android/production/".
    /// </summary>
    string _RootUrl = "android/";

    /// <summary>
    /// The current remote folder, the root plus a version. UpdateLuaframework, UpdateGame,
    /// DownloadSonApp and DownloadAFile each overwrite it before starting their work.
    /// </summary>
    string _DownloadUrl = string.Empty;

    /// <summary>
    /// When true, GetRealWebURL swaps the storage host for the mirror host. CheckFirebaseUrl sets
    /// it.
    /// </summary>
    bool _isCN = false;

    /// <summary>
    /// Awake destroys a duplicate before it touches any state, so the root URL is extended only
    /// once.
    /// </summary>
    void Awake()
    {
        if (m_instance != null)
        {
            Destroy(this.gameObject);
            return;
        }
        m_instance = this;

        name = "[AppUpdateAndDownloader]";
        DontDestroyOnLoad(gameObject);
        // On mobile the test/production choice follows the SDK's test-mode flag; in all other
        // cases it follows AppConst.DebugMode.
        if (Application.isMobilePlatform)
        {
            if (PluginManager.Instance.internalSDk.isTestMode())
            {
                _RootUrl += "test/";
            }
            else
            {
                _RootUrl += "production/";
            }
        }
        else
        {
            if (AppConst.DebugMode)
            {
                _RootUrl += "test/";
            }
            else
            {
                _RootUrl += "production/";
            }
        }
    }
    const string WebURL = "https://firebasestorage.googleapis.com/v0/b/YOUR_PROJECT_ID.appspot.com/o/";
    /// <summary>
    /// Every request builds its URL from this base, so a single _isCN flag redirects all later
    /// requests at once.
    /// </summary>
    string GetRealWebURL()
    {
        if (_isCN)
        {
            return WebURL.Replace("firebasestorage.googleapis.com", "firebase-storage.mirror.example");
        }
        return WebURL;
    }

    /// <summary>
    /// Probes reachability of the primary host by requesting mainapp.txt for the current
    /// wrapVersion. A 200 response keeps the primary host; any other code switches to the mirror.
    /// On Android the probe is skipped and the primary host is kept.
    /// </summary>
    IEnumerator CheckFirebaseUrl()
    {
        if(Application.platform == RuntimePlatform.Android)
        {
            _isCN = false;
            yield break;
        }
        string url = _RootUrl + AppConst.wrapVersion + "/mainapp.txt";
        // The object path is sent as a single URL segment, so every "/" is escaped as %2F, e.g.
        // "android/test/5/mainapp.txt" becomes "android%2Ftest%2F5%2Fmainapp.txt".
        string realUrl = WebURL + url.Replace("/", "%2F");
        UnityWebRequest www = UnityWebRequest.Get(realUrl);
        yield return www.Send();
        if (www.responseCode == 200)
        {
            www.Dispose();
            _isCN = false;
            yield break;
        }
        www.Dispose();
        _isCN = true;
    }
    /// <summary>
    /// 检查下载资源文件是否可用
    /// 1.查询子游戏txt是否存在
    /// 2.查询子游戏文件是否存在
    /// </summary>
    /// <param name="app"></param>
    /// <returns></returns>
    public  bool IsAppIsInstalled(string app)
    {
        return File.Exists(Application.persistentDataPath + "/" + app + ".txt") &&
				Directory.Exists(Application.persistentDataPath + "/" + app);
    }
    /// <summary>
    /// 拷贝基础文件
    /// 1.检查本地的 mainapp.txt是否存在
    /// 2.拷贝 mainapp.txt
    /// 3.根据 mainapp.txt 拷贝基础中相关文件
    /// </summary>
    public  void InitGame()
    {
        StartCoroutine(OnExtractResource());
    }
    /// <summary>
    /// If the extracted manifest exists and the saved MiniVersion equals AppConst.resVersion,
    /// copying is skipped and control goes straight to UpdateLuaframework(-1). Otherwise files are
    /// copied from streaming assets.
    /// </summary>
    IEnumerator OnExtractResource()
    {
        if (File.Exists(Application.persistentDataPath + "/mainapp.txt"))
        {
            int version = PlayerPrefs.GetInt("MiniVersion", 0);
            if(AppConst.resVersion == version)
            {
                UpdateLuaframework(-1);
                yield break;
            }
        }

        // The bundled manifest is read through WWW because streaming assets on Android sit inside
        // the package and can't be read with File. If the read fails, the coroutine stops without
        // raising any callback.
        WWW www = new WWW(ResManager.streamingAssetPath + "mainapp.txt");
        yield return www;
        if (www.error != null)
        {
            yield break;
        }
        string[] files = www.text.Split('\n');
        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            // Skips blank lines and the empty tail left by a trailing newline.
            if (file.Length < 2)
            {
                continue;
            }
            string[] fs = file.Split('|');
			Boolean canCopy = true;
			var localUrl = Application.persistentDataPath + "/" + fs[0];
			// An existing copy is kept only if its md5 matches the manifest. A mismatched copy is
			// deleted before the fresh copy is written.
			if (File.Exists (localUrl))
			{
				string localMd5 = Util.md5file (localUrl);
				if (fs [1].Equals (localMd5)) 
				{
					canCopy = false;
					yield return new WaitForEndOfFrame ();
				} else 
				{
					File.Delete (localUrl);
				}

			}
			if(canCopy)
			{

                if (Application.platform == RuntimePlatform.Android)
                {
                    yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + fs[0], Application.persistentDataPath + "/" + fs[0]));
                }
                else
                {
                    yield return StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + fs[0], Application.persistentDataPath + "/" + fs[0]));
                }
            }

            if (OnProgress != null)
            {
                // Each manifest line reports the same fixed share rather than a running total,
                // e.g. with 4 lines every call passes 0.25.
                OnProgress(1.0f / files.Length);
            }
        }

        string[] luaFiles = new string[]{
            "lua/lua.unity3d",
            "lua/lua_cjson.unity3d",
            "lua/lua_comm.unity3d",
            "lua/lua_jit.unity3d",
            "lua/lua_lpeg.unity3d",
            "lua/lua_misc.unity3d",
            "lua/lua_protobuf.unity3d",
            "lua/lua_socket.unity3d",
            "lua/lua_system.unity3d",
            "lua/lua_system_injection.unity3d",
            "lua/lua_system_reflection.unity3d",
            "lua/lua_unityengine.unity3d",
        };
        // These Lua bundles are deleted and copied again on every extraction, whatever their hash.
        for (int i = 0; i < luaFiles.Length; i++)
        {
            string file = luaFiles[i];
            if (File.Exists(Application.persistentDataPath + "/" + file))
            {
                File.Delete(Application.persistentDataPath + "/" + file);
            }
            if (Application.platform == RuntimePlatform.Android)
            {
                yield return StartCoroutine(CopyFile(ResManager.streamingAssetPath + file, Application.persistentDataPath + "/" + file));
            }
            else
            {
                yield return StartCoroutine(CopyFile(Application.streamingAssetsPath + "/" + file, Application.persistentDataPath + "/" + file));
            }
        }
        // The version and the manifest are saved only after all copies finish. An interrupted run
        // therefore leaves the version mismatched, and the extraction repeats on the next call.
        PlayerPrefs.SetInt("MiniVersion",AppConst.resVersion);
        PlayerPrefs.Save();
        File.WriteAllText(Application.persistentDataPath + "/mainapp.txt", www.text);
        www.Dispose();
        yield return new WaitForSeconds(0.1f);
        if (OnComplete != null)
        {
            OnComplete("mainapp");
        }
    }

    /// <summary>
    /// Creates the destination folder first. On Android the source is read through WWW and its
    /// bytes are written out; elsewhere File.Copy overwrites the destination.
    /// </summary>
    IEnumerator CopyFile(string srcFile,string desFile)
    {
        Debug.Log("CopyFile: " + srcFile);
        string dir = Path.GetDirectoryName(desFile);
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
        if (Application.platform == RuntimePlatform.Android)
        {
            WWW www = new WWW(srcFile);
            yield return www;
            if (www.isDone)
            {
                File.WriteAllBytes(desFile, www.bytes);
            }
            yield return 0;
        }
        else
        {
            File.Copy(srcFile, desFile, true);
        }
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// 更新基础文件
    /// </summary>
    /// <param name="version">不传此参数表示更新到最新版本的base</param>
    public void UpdateLuaframework(int version)
    {
        if (version < 0)
        {
            _DownloadUrl = _RootUrl + AppConst.wrapVersion + "/";
        }
        else
        {
            _DownloadUrl = _RootUrl + version + "/";
        }
        _currentSonApp = "luaframework";
        if (OnComplete != null)
        {
            OnComplete(_currentSonApp);
        }
    }
    /// <summary>
    /// 更新本地文件
    /// </summary>
    /// <param name="app"></param>
    /// <param name="version">不传此参数表示更新到最新版本的子游戏</param>
    public void UpdateGame(string app, int version)
    {
        // Stops any running download first, because the coroutines share _fs, _request and the
        // status flags.
        CancelDownload();
        if (version < 0)
        {
            _DownloadUrl = _RootUrl + AppConst.wrapVersion + "/";
        }
        else
        {
            _DownloadUrl = _RootUrl + version + "/";
        }
        StartCoroutine(OnUpdateResource(app));
    }
    /// <summary>
    /// 更新子游戏文件，下载清单 ，检查清单进行更新
    /// 
    /// </summary>
    /// <param name="app"></param>
    /// <returns></returns>
    IEnumerator OnUpdateResource(string app)
    {
        if (!AppConst.UpdateMode)
        {
            yield return new WaitForEndOfFrame();
            if (OnComplete != null)
            {
                OnComplete(app);
            }
            yield break;
        }
        yield return CheckFirebaseUrl();
        Dictionary<string, string> oldFileKV = new Dictionary<string, string>();
        string localConfig = Application.persistentDataPath + "/" + app + ".txt";
        if (File.Exists(localConfig))
        {
            string[] oldLines = File.ReadAllLines(localConfig);
            for (int i = 0; i < oldLines.Length; i++)
            {
                // Lines shorter than 3 characters can't hold "a|b", so they are skipped.
                if (oldLines[i].Length < 3)
                {
                    continue;
                }
                string[] keyValue = oldLines[i].Split('|');
                oldFileKV[keyValue[0]] = keyValue[1];
            }
            oldLines = null;
        }
        string listUrl = _DownloadUrl + app + ".txt?alt=media";
        UnityWebRequest www = UnityWebRequest.Get(GetRealWebURL() + listUrl.Replace("/", "%2F"));
        yield return www.Send();
        // A failed manifest fetch raises OnFail and then OnComplete as well, so subscribers
        // waiting on completion are still released.
        if (www.responseCode != 200)
        {
            www.Dispose();
            Debug.LogError("AppUpdateAndDownload>> 更新失败:" + listUrl);
            if (OnFail != null)
            {
                OnFail(app);
            }
            if (OnComplete != null)
            {
                OnComplete(app);
            }
            yield break;
        }
        string[] files = www.downloadHandler.text.Split('\n');
        www.Dispose();
        // The array is reversed in place, so files are processed, and later saved, in the reverse
        // of the server's order.
        Array.Reverse(files);

        List<string> updateFiles = new List<string>();
        bool haveUpdate = false;
        if (files != null && files.Length > 0)
        {
            int len = files.Length;
            string dataPath = Application.persistentDataPath + "/";
            for (int i = 0; i < len; i++)
            {
                if (files[i].Length < 3)
                {
                    continue;
                }
                string[] keyValue = files[i].Split('|');
                string f = keyValue[0];
                string localfile = (dataPath + f).Trim();
                // Every listed file is recorded, downloaded or not, so the rename pass at the end
                // visits each one.
                updateFiles.Add(localfile);
                string path = Path.GetDirectoryName(localfile);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                string fileUrl = _DownloadUrl + f;
                // A missing file is always downloaded. An existing file is downloaded only when
                // the old manifest knows it and its hash differs from the remote one. A file
                // absent from the old manifest is always downloaded again.
                bool canUpdate = !File.Exists(localfile);
                if (!canUpdate)
                {
                    string remoteMd5 = keyValue[1].Trim();
                    if (oldFileKV.ContainsKey(f))
                    {
                        // A leftover "_" file from an earlier unfinished run is checked first. If
                        // it already matches the remote hash, it is not fetched again and is
                        // renamed in the later pass.
                        if (File.Exists(localfile + "_"))
                        {
                            string tempLocalMd5 = Util.md5file(localfile + "_");
                            canUpdate = !remoteMd5.Equals(tempLocalMd5);
                        }
                        else
                        {
                            string localMd5 = Util.md5file(localfile);
                            canUpdate = !remoteMd5.Equals(localMd5);
                        }
                    }
                    else
                    {
                        canUpdate = true;
                    }
                }
                if (canUpdate)
                {
                    haveUpdate = true;
                    do
                    {
                        // _DownLoad is called without autoMoveFile, so the data stays in the "_"
                        // file. If a download fails, _isError is set and the whole update stops
                        // without renaming anything or saving the manifest.
                        yield return _DownLoad(fileUrl, localfile);
                        if (_isError)
                        {
                            yield break;
                        }
                    }
                    while (_isError);
                    if (OnProgress != null)
                    {
                        // Progress is the index over the line count, e.g. i = 5 of 20 lines
                        // reports 0.25.
                        OnProgress((float)i / len);
                    }
                }
            }
        }
        yield return new WaitForEndOfFrame();
        // Temporary files replace the live files only after every download has succeeded, so a
        // failure part way through leaves the old files in use.
        for (int i = 0; i < updateFiles.Count; i++)
        {
            string localfile = updateFiles[i];
            if (File.Exists(localfile + "_"))
            {
                if (File.Exists(localfile))
                {
                    File.Delete(localfile);
                }
                File.Move(localfile + "_", localfile);
            }
        }
        yield return new WaitForEndOfFrame();
        updateFiles.Clear();
        updateFiles = null;
        yield return new WaitForEndOfFrame();
        // Saved last, so the next run compares against this manifest only when the whole update
        // has completed.
        File.WriteAllLines(localConfig, files);
        oldFileKV.Clear();
        oldFileKV = null;
        // OnNoUpdate fires when no file needed downloading, and OnComplete still follows it.
        if (!haveUpdate)
        {
            if (OnNoUpdate != null)
            {
                OnNoUpdate();
            }
        }
        if (OnComplete != null)
        {
            OnComplete(app);
        }
    }
    /// <summary>
    /// 下载子游戏文件
    /// </summary>
    /// <param name="sonAppName"></param>
    /// <param name="version"></param>
    public void DownloadSonApp(string sonAppName, int version)
    {
        // Like UpdateGame, it cancels any active download and picks the version folder; it also
        // records the app name that the callbacks will report.
        CancelDownload();
        if (version < 0)
        {
            _DownloadUrl = _RootUrl + AppConst.wrapVersion + "/";
        }
        else
        {
            _DownloadUrl = _RootUrl + version + "/";
        }
        _currentSonApp = sonAppName;
        StartCoroutine(DownloadNextApp());
    }
    /// <summary>
    /// 开始下载子游戏
    /// 1.下载 mainapp/app 子游戏相关txt
    /// 2.下载 mainapp/app 子游戏相关资源
    /// </summary>
    /// <returns></returns>
    IEnumerator DownloadNextApp()
    {
        if (!AppConst.UpdateMode)
        {
            yield return new WaitForEndOfFrame();
            if (OnFail != null)
            {
                OnFail(_currentSonApp);
            }
            yield break;
        }
        string[] files = null;
        string listUrl = _DownloadUrl + _currentSonApp + ".txt?alt=media";
        string url = GetRealWebURL() + listUrl.Replace("/", "%2F");
        bool isFail = false;
        do
        {
            UnityWebRequest www = UnityWebRequest.Get(url);
            yield return www.Send();
            if (www.isDone && www.responseCode == 200)
            {
                files = www.downloadHandler.text.Split('\n');
                if (files != null && files.Length > 0)
                {
                    isFail = false;
                }
            }
            else
            {
                Debug.LogError("AppUpdateAndDownload>> 下载失败:" + listUrl);
                isFail = true;
            }
            www.Dispose();
            // A failed fetch raises OnFail and ends the coroutine at once.
            if (isFail)
            {
                if (OnFail != null)
                {
                    OnFail(_currentSonApp);
                }
                yield break;
            }
            yield return new WaitForEndOfFrame();
        }
        while (isFail);
        // CancelDownload at the start cleared _isDownloading, so this passes unless a download
        // began in between. An empty app name skips the work and OnComplete.
        if (!_isDownloading && !string.IsNullOrEmpty(_currentSonApp))
        {
            if (files != null && files.Length > 0)
            {
                int len = files.Length;
                string dataPath = Application.persistentDataPath + "/";
                string fileUrl = string.Empty;
                string localfile = string.Empty;
                for (int i = 0; i < len; i++)
                {
                    if (files[i].Length < 3)
                    {
                        continue;
                    }
                    string[] keyValue = files[i].Split('|');
                    string f = keyValue[0];
                    localfile = (dataPath + f).Trim();

                    string path = Path.GetDirectoryName(localfile);
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    fileUrl = _DownloadUrl + f;
                    bool canUpdate = !File.Exists(localfile);
                    if (!canUpdate)//本地已有该文件,md5 校验
                    {
                        string remoteMd5 = keyValue[1].Trim();
                        string localMd5 = Util.md5file(localfile);
                        canUpdate = !remoteMd5.Equals(localMd5);
                        if (canUpdate)
                        {
                            File.Delete(localfile);
                        }
                    }
                    if (canUpdate)
                    {
                        do
                        {
                            yield return new WaitForEndOfFrame();
                            // autoMoveFile is true here, so each file is moved from its "_"
                            // temporary name into place as soon as it finishes. If a file fails,
                            // the coroutine ends and the manifest is not written.
                            yield return _DownLoad(fileUrl, localfile, null, null, null, false, true);
                            if (_isError)
                            {
                                yield break;
                            }
                        }
                        while (_isError);
                    }
                    if (OnProgress != null)
                    {
                        OnProgress((float)i / len);
                    }
                }
                // The manifest is written only after every file is in place, which is also what
                // IsAppIsInstalled checks for.
                File.WriteAllLines(Application.persistentDataPath + "/" + _currentSonApp + ".txt", files);
            }
            yield return new WaitForEndOfFrame();
            if (OnComplete != null)
            {
                OnComplete(_currentSonApp);
            }

        }
    }
    /// <summary>
    /// 取消下载
    /// 1.取消所有协程
    /// 2.取消下载
    /// </summary>
    public void CancelDownload()
    {
        if (_fs != null)
        {
            _fs.Close();
            _fs.Dispose();
            _fs = null;
        }
        StopAllCoroutines();
        try
        {
            if (_isDownloading && _request != null)
            {
                _request.Abort();
                _request.Dispose();
            }

        }
        catch (Exception)
        {

        }
        _isDownloading = false;
        _isError = false;
    }
    /// <summary>
    /// 删除本地资源，为了保证正确，delete必须在游戏入口前清理，或者切回大厅后
    /// </summary>
    /// <param name="app"></param>
    public void DeleteApp(string app)
    {
        app = app.ToLower();
        if (File.Exists(Application.persistentDataPath + "/" + app + ".txt"))
            File.Delete(Application.persistentDataPath + "/" + app + ".txt");
        if (Directory.Exists(Application.persistentDataPath + "/" + app))
            Directory.Delete(Application.persistentDataPath + "/" + app, true);
        if (Directory.Exists(Application.persistentDataPath + "/" + app + "raw"))
            Directory.Delete(Application.persistentDataPath + "/" + app + "raw", true);
        if (File.Exists(Application.persistentDataPath + "/" + app + "lua.zip"))
            File.Delete(Application.persistentDataPath + "/" + app + "lua.zip");
        if (File.Exists(Application.persistentDataPath + "/" + app + ".zip"))
            File.Delete(Application.persistentDataPath + "/" + app + ".zip");
        if (File.Exists(Application.persistentDataPath + "/" + app + "raw.zip"))
            File.Delete(Application.persistentDataPath + "/" + app + "raw.zip");
    }

    /// <summary>
    /// 下载某文件，如果本地存在相同名字的文件，会把原来的文件删除
    /// 下载文件先写到一个_结尾的临时文件，完成后赋值会原来的文件名
    /// </summary>
    /// <param name="fileUrl">相对资源服根目录</param>
    /// <param name="localUrl"></param>
    public void DownloadAFile(string fileUrl, string localUrl, Action<float> onProgress = null, Action onComplete = null, Action onFail = null, bool continueDownload = false)
    {
        _DownloadUrl = _RootUrl + fileUrl;
        StartCoroutine(_DownLoad(_DownloadUrl, localUrl, onProgress, onComplete, onFail, continueDownload, true));
    }
    /// <summary>
    /// Stream and request of the one active download. CancelDownload reaches them to close or abort
    /// it.
    /// </summary>
    FileStream _fs;
    UnityWebRequest _request;
    bool _isDownloading = false;
    /// <summary>
    /// Callers check this after yielding on _DownLoad to learn whether the download failed.
    /// </summary>
    bool _isError = false;
    /// <summary>
    /// Remote size learned by CheckFileMeta for a resumed download; it stays 0 when no metadata was
    /// fetched.
    /// </summary>
    int _totalSize = 0;
    /// <summary>
    /// JsonUtility fills this from the JSON body that CheckFileMeta fetches, matching fields by
    /// name. This code reads only size and md5Hash.
    /// </summary>
    [Serializable]
    class FileMeta
    {
        public string name = string.Empty;
        public string bucket = string.Empty;
        public string generation = string.Empty;
        public int metageneration = 0;
        public string contentType = string.Empty;
        public string timeCreated = string.Empty;
        public string updated = string.Empty;
        public string storageClass = string.Empty;
        public int size = 0;
        public string md5Hash = string.Empty;
        public string contentEncoding = string.Empty;
        public string contentDisposition = string.Empty;
        public string crc32c = string.Empty;
        public string etag = string.Empty;
        public string downloadTokens = string.Empty;
    }
    /// <summary>
    /// Writes the response to localUrl + "_", or in resume mode appends straight to localUrl.
    /// Success needs status 200 or 206. On failure it deletes both files, sets _isError and raises
    /// OnFail and loadFail; on success it optionally renames the "_" file into place.
    /// </summary>
    IEnumerator _DownLoad(string fileUrl, string localUrl, Action<float> loadProgress = null, Action loadComplete = null, Action loadFail = null,bool continueDownload = false, bool autoMoveFile = false)
    {
        Debug.Log("Download..." + fileUrl + "   " + localUrl);

        _isDownloading = true;
        _isError = false;
        fileUrl = fileUrl.Replace("/","%2F");
        // A relative localUrl is resolved under persistentDataPath.
        if(localUrl.IndexOf(Application.persistentDataPath) == -1)
        {
            localUrl = Application.persistentDataPath + "/" + localUrl;
        }
        string folder = Path.GetDirectoryName(localUrl);
        if (!Directory.Exists(localUrl))
        {
            Directory.CreateDirectory(folder);
        }
        _totalSize = 0;
        // Only in resume mode with an existing partial file does CheckFileMeta run, and it may set
        // _totalSize or delete the partial file.
        if (continueDownload)
        {
            if (File.Exists(localUrl))
            {
                yield return CheckFileMeta(fileUrl, localUrl);
            }
        }

        string tempLocalUrl = localUrl + "_";
        if (_fs != null)
        {
            _fs.Close();
            _fs.Dispose();
        }
        if (continueDownload)
        {
            // Resume mode opens the target itself in Append mode, so bytes already on disk are
            // kept.
            _fs = new FileStream(localUrl, FileMode.Append, FileAccess.Write);
        }
        else
        {
            if (File.Exists(tempLocalUrl))
            {
                File.Delete(tempLocalUrl);
            }
            _fs = new FileStream(tempLocalUrl, FileMode.Append, FileAccess.Write);
        }

        // If metadata reports a size and the file on disk already has exactly that length, no
        // request is sent.
        if (_totalSize == 0 || _totalSize != _fs.Length)
        {
            string url = GetRealWebURL() + fileUrl + "?alt=media";
            _request = UnityWebRequest.Get(url);
            _request.disposeDownloadHandlerOnDispose = true;
            if (continueDownload)
            {
                // For a partial file the request asks only for the missing tail, e.g. 400 of 1000
                // bytes on disk gives "bytes=400-", which the server answers with 206.
                if (_totalSize > _fs.Length)
                {
                    _request.SetRequestHeader("Range", "bytes=" + _fs.Length + "-");
                }
                else if (_totalSize < _fs.Length)
                {
                    if (File.Exists(localUrl))
                    {
                        File.Delete(localUrl);
                    }
                }
            }
            // The handler streams each chunk straight into _fs through a 1024-byte buffer. Its
            // total starts at 0 until the content length arrives.
            CustomDownLoadHandler handler = new CustomDownLoadHandler(_fs, new byte[1024], 0);
            handler.onProgressAction = loadProgress;
            _request.downloadHandler = handler;
            _request.Send();
            // Polls every fixed update until the request is done, cancelled or failed. When the
            // network reports unavailable, the loop breaks, and the unfinished request then goes
            // down the failure path below.
            while (_isDownloading && (!_isError) && !_request.isDone)
            {
                yield return new WaitForFixedUpdate();
                if(!PluginManager.netAvailable)
                {
                    break;
                }
            }
        }
        //close
        if (_fs != null)
        {
            _fs.Close();
            _fs.Dispose();
        }
        _fs = null;
        try
        {
            if (!_request.isDone || (_request.responseCode != 200 && _request.responseCode != 206))
            {
                _isDownloading = false;
                _isError = true;
                Debug.Log("Download Fail..." + _request.responseCode + "   " + fileUrl + "   " + localUrl);
                _request.Dispose();
                if (File.Exists(tempLocalUrl))
                {
                    File.Delete(tempLocalUrl);
                }
                if (File.Exists(localUrl))
                {
                    File.Delete(localUrl);
                }
                if (OnFail != null)
                {
                    OnFail(_currentSonApp);
                }
                if (loadFail != null)
                {
                    loadFail();
                }
                yield break;
            }
            else if (_request != null)
            {
                _request.Dispose();
            }
        }
        catch(Exception)
        {

        }
        // Resume mode already wrote to the final path, so only the temporary-file mode needs the
        // rename.
        if (autoMoveFile && !_isError &&!continueDownload)
        {
            if (File.Exists(tempLocalUrl))
            {
                if (File.Exists(localUrl))
                {
                    File.Delete(localUrl);
                }
                File.Move(tempLocalUrl, localUrl);
            }
        }
        _isDownloading = false;
        _isError = false;
        if (loadComplete != null)
        {
            loadComplete();
        }
    }
    /// <summary>
    /// Fetches the object's metadata and compares its md5Hash with the value saved in PlayerPrefs
    /// under the file's relative path. If the hash changed or the partial file is longer than the
    /// remote size, the partial file is deleted so the download starts from zero.
    /// </summary>
    IEnumerator CheckFileMeta(string fileUrl, string localUrl)
    {
        string dataPath = Application.persistentDataPath + "/";
        string localFile = localUrl.Replace(dataPath, string.Empty);
        bool isFail = true;
        do
        {
            isFail = true;
            UnityWebRequest request = UnityWebRequest.Get(GetRealWebURL() + fileUrl);
            request.disposeDownloadHandlerOnDispose = true;
            yield return request.Send();
            if (request.isDone && request.responseCode == 200)
            {
                try
                {
                    FileMeta meta = JsonUtility.FromJson<FileMeta>(request.downloadHandler.text);
                    if (meta != null)
                    {
                        _totalSize = meta.size;
                        isFail = false;
                        // A new hash means the remote file changed since the partial download
                        // began, so the old bytes can't be resumed. The new hash is stored for the
                        // next check.
                        if (!PlayerPrefs.GetString(localFile, string.Empty).Equals(meta.md5Hash))
                        {
                            if (File.Exists(localUrl))
                            {
                                File.Delete(localUrl);
                            }
                            PlayerPrefs.SetString(localFile, meta.md5Hash);
                        }
                        else if (File.Exists(localUrl))
                        {
                            FileStream fs = new FileStream(localUrl, FileMode.Open);
                            if (meta.size < fs.Length)
                            {
                                File.Delete(localUrl);
                            }
                            fs.Close();
                        }
                    }
                }
                catch(Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
            }
            else
            {
                // Any non-200 response deletes the partial file and ends the loop. The failure
                // itself surfaces in the download request that follows.
                if (File.Exists(localUrl))
                {
                    File.Delete(localUrl);
                }
                // If parsing throws, isFail stays true and the request is repeated after a frame.
                isFail = false;//下载时报告失败
            }
            request.Dispose();
            yield return new WaitForEndOfFrame();
        } while (isFail);
    }

    /// <summary>
    /// Writes each received chunk straight into a FileStream and tracks progress against the total
    /// expected length of the file.
    /// </summary>
    class CustomDownLoadHandler : DownloadHandlerScript
    {
        private FileStream _fs;
        private long _length;
        private long _total;
        public Action<float> onProgressAction;
        private long _startLength = 0;
        public CustomDownLoadHandler()
        {

        }

        public CustomDownLoadHandler(byte[] buffer) : base(buffer)
        {

        }
        /// <summary>
        /// Starts counting from the bytes already in the stream and seeks to its end, so a resumed
        /// download appends after them.
        /// </summary>
        public CustomDownLoadHandler(FileStream fs, byte[] buffer, long totalSize = 0) : base(buffer)
        {
            _total = totalSize;
            _fs = fs;
            _length = fs.Length;
            _startLength = _length;
            fs.Seek(_length, SeekOrigin.Begin);
        }
        /// <summary>
        /// Returns 0 while the total is unknown or has been overshot; otherwise it returns the
        /// fraction written, e.g. 400 of 1000 gives 0.4.
        /// </summary>
        protected override float GetProgress()
        {
            if (_total == 0) return 0;
            if (_length > _total) { return 0; }
            return (float)_length / _total;
        }
        /// <summary>
        /// Returning false makes the request stop receiving. That happens on an empty chunk or once
        /// the expected total is reached. Only dataLength bytes of the buffer are valid, so only
        /// those are written.
        /// </summary>
        protected override bool ReceiveData(byte[] bytes, int dataLength)
        {
            if (bytes == null || bytes.Length < 1 || (_total > 0 && _length >= _total))
            {
                return false;
            }
            if (_fs != null)
            {
                _fs.Write(bytes, 0, dataLength);
            }
            _length += dataLength;
            if (onProgressAction != null)
            {
                onProgressAction(this.GetProgress());
            }
            return true;
        }
        /// <summary>
        /// contentLength counts only the bytes still to come, so the total adds back what was on
        /// disk, e.g. 400 on disk plus 600 incoming gives 1000.
        /// </summary>
        protected override void ReceiveContentLength(int contentLength)
        {
            _total = _startLength + contentLength;
        }
    }
}
