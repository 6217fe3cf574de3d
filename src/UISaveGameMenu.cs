using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using Newtonsoft.Json.Linq;

using Debug = UnityEngine.Debug;

/// <summary>
/// Save/load screen over the SavesDir folder under persistentDataPath. Without TextInput it acts as
/// a load-only list where the picked button is disabled.
/// </summary>
public class UISaveGameMenu : MonoBehaviour 
{
	public GameObject SaveGameList_ScrollView;
	public GameObject SaveGameList_PrefabButton;
	public GameObject TextInput;
	public GameObject ConfirmOverwriteScreen;
	public GameObject PreviewImage;

	public GameObject SavingNotify;

	private FileInfo selected_game;
	private string DIRNAME;
	private List<GameObject> SaveGameList_Buttons = new List<GameObject>();
	private CanvasGroup savedConfirmation;

	private float original_size;
	private Vector3 original_pos;
	private string screenshot_path;

	void OnDisable()
	{
		// Gives back the exclusive key bindings taken in OnEnable, so the screen stops capturing
		// keys once hidden.
		UIKeybinding.YieldExclusiveKeybindings(gameObject);
	}

	FileInfo[] SavedGames ()
	{
		// Creates the folder if absent, so GetFiles never fails on a fresh install; on an existing
		// folder it does nothing.
		Directory.CreateDirectory(DIRNAME);
		DirectoryInfo info = new DirectoryInfo(DIRNAME);

		// Newest first, so the most recent save tops the list.
		return info.GetFiles().OrderByDescending(f => f.LastWriteTime).ToArray();
	}

	void OnEnable()
	{
		if (ConfirmOverwriteScreen != null)
			ConfirmOverwriteScreen.SetActive(false);
        if (SavingNotify != null)
            SavingNotify.SetActive(false);

        // DIRNAME is set here rather than in a field initializer because persistentDataPath is
        // read at runtime; SavedGames needs OnEnable to have run first.
        DIRNAME = Path.Combine(Application.persistentDataPath, "SavesDir");
		// Clears any pick left from the last opening so LoadSelectedGame does nothing until a save
		// is clicked again.
		selected_game = null;

		UIKeybinding.GetExclusiveKeybindings(gameObject);

		// Rebuilt on every opening so files added or removed while hidden show up.
		PopulateSaves();

		string recent_save = PlayerPrefs.GetString("recent_save_path");
		// Prefills the name box with the last save's name, without extension, so saving again
		// offers to overwrite it.
		if (recent_save != string.Empty && TextInput != null)
		{
			TextInput.GetComponent<InputField>().text = Path.GetFileNameWithoutExtension(recent_save);
		}
	}

	void PopulateSaves()
	{
		// Destroys the old buttons before rebuilding, otherwise each refresh would stack
		// duplicates.
		foreach (GameObject go in SaveGameList_Buttons)
		{
			Destroy(go);
		}
		SaveGameList_Buttons.Clear();

		foreach(FileInfo file in SavedGames())
		{
			// Skips the .png previews and any other stray file kept in the same folder.
			if (! IsValidFilename(file.Name))
				continue;

			// hh with tt gives a 12-hour clock, for example 2024-03-05 @ 02:30 PM.
			SaveGameList_Buttons.Add(BuildLoadGameButton(file.FullName, file.LastWriteTime.ToString("yyyy-MM-dd @ hh:mm tt")));
		}
	}

	public void LoadSelectedGame()
	{
		if (selected_game == null)
			return;
		
		// The chosen path is handed to the loader before the restart, which reads it on startup.
		GameLoader.NextGameStartupData = new GameLoader.NewGameSpecs {
			filename = this.selected_game.FullName,
		};
		GameLoader.RestartClean();

		gameObject.SetActive(false);
	}

	public void OnClickSavedGame(string filename, bool isRemoteStorage, GameObject button)
	{
		if (! isRemoteStorage)
		{
			OnClickSavedGameLocal(new FileInfo(filename), button);
			return;
		}
	}

	public void OnClickSavedGameLocal(FileInfo save_game, GameObject button_go)
	{
		this.selected_game = save_game;
		if (TextInput != null)
		{
			TextInput.GetComponent<InputField>().text = Path.GetFileNameWithoutExtension(save_game.Name);
		}
		else
		{
			foreach (GameObject other in SaveGameList_Buttons)
				other.GetComponent<Button>().interactable = true;
			
			button_go.GetComponent<Button>().interactable = false;
		}
        try
        {
            // The preview sits beside the save as its full name plus ".png", for example
            // "Home.airport.png". If none exists LoadPNG returns null and the old preview stays.
            Texture2D snap = LoadPNG(save_game.FullName + ".png");
            if (PreviewImage != null && snap != null)
            {
                Sprite sprite = Sprite.Create(snap, new Rect(0, 0, snap.width, snap.height), new Vector2(0.5f, 0.5f));
                PreviewImage.GetComponent<Image>().sprite = sprite;
            }
        }
        catch (Exception message)
        {
            // A broken preview only gets logged, so selecting the save still works.
            Debug.Log(message.ToString());
        }
	}

	public static Texture2D LoadPNG(string filePath)
	{
		Texture2D tex = null;

		if (File.Exists(filePath))
		{
			byte[] fileData = File.ReadAllBytes(filePath);
			// The 2x2 size is a placeholder; LoadImage replaces it with the image's real size.
			// Resizing afterwards would leave the pixels undefined, so the preview keeps its size.
			tex = new Texture2D(2, 2);
			tex.LoadImage(fileData);
		}
		return tex;
	}

	public void SaveGameAs(bool confirmed = false)
	{
		// The name is trimmed first, so all-blank input is refused below.
		string filename = TextInput.GetComponent<InputField>().text.Trim();

		if (filename.Trim() == string.Empty)
		{
			SFX.PlayErrorSound();
			return;
		}

		// Windows file name character blacklist
		// http://www.microsoft.com/resources/documentation/windows/xp/all/proddocs/en-us/naming_files_paths.mspx?mfr=true
		if (filename.Contains("<") || filename.Contains(">") || filename.Contains(":") || filename.Contains("\"") || 
			filename.Contains("/") || filename.Contains("\\") || filename.Contains("|") || filename.Contains("?") || filename.Contains("*"))
		{
			SFX.PlayErrorSound();
			return;
		}

		// Adds the extension only when it is missing, so "a.airport" does not become
		// "a.airport.airport".
		if (! filename.EndsWith(".airport", StringComparison.CurrentCultureIgnoreCase) )
			filename += ".airport";

		string full_path = Path.Combine(DIRNAME, filename);
        
        // The first call stops at the overwrite prompt; confirming calls again with confirmed set
        // to true.
        if (! confirmed)
        {
            FileInfo test_for_existing = new FileInfo(full_path);
            if (
                    (test_for_existing.Exists || filename == "default_airport_savegame.dat")
                ){
                ConfirmOverwriteScreen.SetActive(true);
                return; // Don't save, wait for the user to confirm the save game overwrite
            }
        }
		this.StartCoroutine(SaveWithVisual(full_path));
	}


	/// <summary>
	/// Shows "saving", waits half a second of real time so the notice is drawn before the blocking
	/// save, then holds "saved" for one second and fades it over one more.
	/// </summary>
	IEnumerator<YieldInstruction> SaveWithVisual(string full_path)
	{
        ConfirmOverwriteScreen.SetActive(false);
		savedConfirmation = SavingNotify.GetComponent<CanvasGroup>();
        SavingNotify.GetComponentInChildren<Text>(true).text = "保存中…";
		savedConfirmation.alpha = 1f;
		SavingNotify.SetActive(true);

		// Realtime, so the wait still ends when the game is paused with timeScale at zero.
		yield return new WaitForSecondsRealtime(0.5f);
		Game.current.Save(full_path);

        SavingNotify.GetComponentInChildren<Text>(true).text = "已保存！";

        // Refreshes the list so the new or overwritten save moves to the top.
        PopulateSaves();
        yield return null;

        float delay = 1f;
		while (delay > 0) {
			delay -= Time.unscaledDeltaTime;
			yield return null;
		}

		delay = 1f;
		while (delay > 0) {
			delay -= Time.unscaledDeltaTime;
			// Alpha tracks the time left, dropping from 1 to 0 over the second.
			savedConfirmation.alpha = delay;
			yield return null;
		}
		
		savedConfirmation.gameObject.SetActive(false);
	}
    private void CaptureScreenshot(string full_path)
    {
        // Same name pattern that OnClickSavedGameLocal reads previews from.
        screenshot_path = full_path + ".png";

        // Hide the canvas elements and move the camera to an accurate position
        Game.current.ui.gameObject.transform.parent.gameObject.GetComponent<Canvas>().enabled = false;
        original_pos = Camera.main.transform.position;
        original_size = Camera.main.orthographicSize;
        // Centres the camera on the map, with a fixed zoom, for the preview shot.
        Camera.main.transform.position = new Vector3(((float)Game.current.size_x + 1f) / 2f, ((float)Game.current.size_y + 1f) / 2f, Camera.main.transform.position.z);
        Camera.main.orthographicSize = 38.4f;
       
        // Waits until after the next render so the hidden canvas and moved camera are in the
        // frame.
        Camera.onPostRender += TakeScreenshot; // Register a callback to trigger on next screen redraw
    }
    public void TakeScreenshot(Camera c)
    {
        Vector3 BottomLeft = Camera.main.WorldToScreenPoint(Game.current.GameToWorldCoords(new Vector2(-1f, (float)Game.current.size_y )));
        Vector3 BottomRight = Camera.main.WorldToScreenPoint(Game.current.GameToWorldCoords(new Vector2((float)Game.current.size_x , (float)Game.current.size_y )));
        Vector3 TopLeft = Camera.main.WorldToScreenPoint(Game.current.GameToWorldCoords(new Vector2(-1f, (float)-1)));
        Vector3 TopRight = Camera.main.WorldToScreenPoint(Game.current.GameToWorldCoords(new Vector2((float)Game.current.size_x , (float)-1)));
        // Texture size is the map's on-screen width and height in pixels, taken from its corners.
        int MinX = (int)(BottomRight.x - BottomLeft.x);
        int MinY = (int)(BottomRight.y - TopRight.y);

        Rect CaptureRect = new Rect();
        CaptureRect.xMax = BottomRight.x;
        CaptureRect.xMin = BottomLeft.x;
        CaptureRect.yMax = BottomLeft.y;
        CaptureRect.yMin = TopLeft.y;
        Texture2D screenshot = new Texture2D(MinX, MinY);
        screenshot.ReadPixels(CaptureRect, 0, 0);
        screenshot.Apply();

        File.WriteAllBytes(screenshot_path, screenshot.EncodeToPNG());
        Destroy(screenshot);

        gameObject.SetActive(false);

        // Unhooks at once so the capture runs only once per CaptureScreenshot call.
        Camera.onPostRender -= TakeScreenshot; // Unregister our callback
        Game.current.ui.gameObject.transform.parent.gameObject.GetComponent<Canvas>().enabled = true;
        Camera.main.transform.position = original_pos;
        Camera.main.orthographicSize = original_size;
    }

	private GameObject BuildLoadGameButton(string filename, string date, bool isRemoteStorage=false)
	{
		GameObject button_go = Instantiate(SaveGameList_PrefabButton).gameObject;
		button_go.transform.SetParent(SaveGameList_ScrollView.transform, false);

		button_go.GetComponentsInChildren<Text>()[0].text = this.FormattedFilenameNoExt(filename);
		button_go.GetComponentsInChildren<Text>()[1].text = date;
		
		// The lambda captures this button's own path and object, so each button selects its own
		// save.
		button_go.GetComponent<Button>().onClick.AddListener(
			() => OnClickSavedGame(filename, isRemoteStorage, button_go)
		);

		return button_go;
	}

	bool IsValidFilename(string filename)
	{
		// Must have text before the file extension
		if (filename.Trim() == string.Empty)
			return false;
		
		// Must be a file with extension .dat or .airport
		if (! filename.EndsWith(".dat", StringComparison.CurrentCultureIgnoreCase) &&
			! filename.EndsWith(".airport", StringComparison.CurrentCultureIgnoreCase))
			return false;
		
		// Rejects names that are only an extension, such as ".airport".
		if (FormattedFilenameNoExt(filename).Trim() == string.Empty)
			return false;
		
		return true;
	}

	string FormattedFilenameNoExt(string path)
	{
		// Replace removes these strings wherever they occur, not just at the end.
		return Path.GetFileName(path).Replace(".airport", string.Empty).Replace(".dat", string.Empty);
	}

	public static void OpenInMacFileBrowser(string path)
	{
		bool openInsidesOfFolder = false;

		// try mac
		string macPath = path.Replace("\\", "/"); // mac finder doesn't like backward slashes

		if (Directory.Exists(macPath)) // if path requested is a folder, automatically open insides of that folder
		{
			openInsidesOfFolder = true;
		}

		// Quotes the path so spaces do not split it into several arguments.
		if (!macPath.StartsWith("\""))
		{
			macPath = "\"" + macPath;
		}
		if (!macPath.EndsWith("\""))
		{
			macPath = macPath + "\"";
		}
		// -R reveals a file in Finder; a folder is opened directly.
		string arguments = (openInsidesOfFolder ? "" : "-R ") + macPath;

		try
		{
			System.Diagnostics.Process.Start("open", arguments);
		}
		catch (System.ComponentModel.Win32Exception e)
		{
			// tried to open mac finder in windows
			// just silently skip error
			// we currently have no platform define for the current OS we are in, so we resort to this
			e.HelpLink = ""; // do anything with this variable to silence warning about not using it
		}
	}

	public static void OpenInWinFileBrowser(string path)
	{
		bool openInsidesOfFolder = false;

		// try windows
		string winPath = path.Replace("/", "\\"); // windows explorer doesn't like forward slashes

		if (Directory.Exists(winPath)) // if path requested is a folder, automatically open insides of that folder
		{
			openInsidesOfFolder = true;
		}

		try
		{
			// /root opens the folder itself; /select highlights a file in its parent.
			System.Diagnostics.Process.Start("explorer.exe", (openInsidesOfFolder ? "/root," : "/select,") + winPath);
		}
		catch (System.ComponentModel.Win32Exception e)
		{
			// tried to open win explorer in mac
			// just silently skip error
			// we currently have no platform define for the current OS we are in, so we resort to this
			e.HelpLink = ""; // do anything with this variable to silence warning about not using it
		}
	}

	public void OpenInFileBrowser()
	{
		// Tries both platforms; the one that does not apply throws Win32Exception, which is
		// caught.
		OpenInWinFileBrowser(DIRNAME);
		OpenInMacFileBrowser(DIRNAME);
	}
}
