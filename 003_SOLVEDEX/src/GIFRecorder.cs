/*
 * Wraps a Recorder on the same GameObject and does nothing on a server or when no Recorder is
 * present. Start wires three recorder callbacks. SaveRecordingToDisk begins a save and stores its
 * start time. OnProcessingDone then keeps the save id and tells the round-end menu. Progress and
 * save callbacks update state only for that id, and Update logs the elapsed save time once saving
 * ends. Showcase mode blocks starting and saving.
 */
using Moments;
using UnityEngine;

public class GIFRecorder : MonoBehaviour
{
	public Recorder recorder;
	public float m_Progress;
	public bool m_IsSaving;
		
	public string m_LastFile = "";

	private float time;

	private bool saveStarted;

	private int m_lastID;

	
	public bool isCreatingPalette;

	public bool IsAvailable
	{
		get
		{
			// Fetches the Recorder lazily, so IsAvailable also works before Start has run.
			if (recorder == null) 
				recorder = GetComponent<Recorder>(); 

			return recorder != null;
		}
	}

	private void Start()
	{

		if(NetMode.IsServer)
		{
			return;
        }

		if(!IsAvailable) 
			return;

		recorder.OnPreProcessingDone = OnProcessingDone;
		recorder.OnFileSaveProgress = OnFileSaveProgress;
		recorder.OnFileSaved = OnFileSaved;
	}

	private void OnProcessingDone(int id)
	{
		m_lastID = id;
		m_IsSaving = true;

		saveStarted = true;

		isCreatingPalette = false;

		UIMenuRoundEnd menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;
		if(menu != null)
		{
			if(menu.replayButton != null)
				menu.OnReplayProcessingDone();
		}

	}

	private void OnFileSaveProgress(int id, float percent)
	{
		if (id == m_lastID)
		{
			// Maps save progress into 0.05–1; for example, percent 0.5 gives 0.05 + 0.475 = 0.525.
			m_Progress = 0.05f + (percent * 0.95f);
		}
	}

	private void OnFileSaved(int id, string filepath)
	{
		// m_LastFile is taken from any id, but the saving flags are cleared only for the latest
		// id.
		m_LastFile = filepath;

		if (id == m_lastID)
		{
			m_IsSaving = false;
			isCreatingPalette = false;
		}
	}

	private void OnDestroy()
	{
	}

	public void StartRecording()
	{

		if(NetMode.IsServer)
		{
			return;
        }

		if(!IsAvailable) 
			return;


		if(!Singleton<SettingsManager>.Instance.showcaseMode)
		{
			recorder.FlushMemory();
			recorder.Record();
		}
	}

	public void PauseRecording()
	{

		if(NetMode.IsServer)
		{
			return;
        }

		if(!IsAvailable) 
			return;

		recorder.Pause();
	}

	public void UnPauseRecording()
	{

		if(NetMode.IsServer)
		{
			return;
        }

		if(!IsAvailable) 
			return;

		recorder.Record();
	}

	public void SaveRecordingToDisk()
	{

		if(NetMode.IsServer)
		{
			return;
        }

		if(!IsAvailable) 
			return;

		if(!Singleton<SettingsManager>.Instance.showcaseMode)
		{
			recorder.Save();
			m_Progress = 0;
			
			Debug.Log("Gif save process started!");

			isCreatingPalette = true;
			time = Time.realtimeSinceStartup;
		}
	}

	public void Update()
	{
		// saveStarted is set only in OnProcessingDone, so the time is logged once per save, after
		// OnFileSaved clears m_IsSaving.
		if(saveStarted && !m_IsSaving)
		{

			Debug.Log("Save time: " + (Time.realtimeSinceStartup - time));

			saveStarted = false;
		}
	}

}
