/*
 * Walks a replay-save button through its states. PrepareThumbnailReplay finds the Moments.Recorder
 * on the Camera3D singleton, hiding the button if there is none. It then sizes the thumbnail to
 * the recorder's aspect ratio and calls ThumbnailReplayReady at once to make the button clickable.
 * SaveReplay shows a preparing label, disables the component and shows the spinner.
 * OnReplayProcessingDone moves the bar to 0.1, and OnReplaySaved moves it to 1 and re-enables the
 * component. Awake finds its children by fixed paths, so the prefab hierarchy must match them.
 */
using I2.Loc;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIButtonReplay : UIButton 
{
	// ================================= MEMBERS ================================= //

	private TextMeshProUGUI text;
	private LayoutElement thumbnailLayout;
	public RawImage thumbnailReplay;
    private UnityEngine.GameObject spinner;

    private UnityEngine.GameObject progressBar;
    private Moments.Recorder recorder;
    public bool replayStartedProcessing;
    public bool replayStartedSaving;
    public bool replaySaved;

    // ================================= LIFE CYCLE ================================= //

    protected override void Awake()
    {
        base.Awake();

		// If a path is missing, Find returns null and the GetComponent call throws.
		text = transform.Find("Label/Text").GetComponent<TextMeshProUGUI>();
		thumbnailLayout = transform.Find("Outline/Thumbnail").GetComponent<LayoutElement>();
		thumbnailReplay = transform.Find("Outline/Thumbnail/ThumbnailReplay").GetComponent<RawImage>();
        spinner = transform.Find("Outline/Spinner").gameObject;
        progressBar = transform.Find("Outline/Thumbnail/ProgressBar").gameObject;
    }

    public void PrepareThumbnailReplay()
    {
        thumbnailReplay.enabled = false;

        spinner.SetActive(true);

        replayStartedSaving = false;
        replaySaved = false;

        // The button is kept enabled but not clickable while preparing. ThumbnailReplayReady makes
        // it clickable again.
        base.interactable = false;
        base.enabled = true;

        // The recorder is looked up only once and then reused on later calls.
        if (recorder == null) {
            recorder = Singleton<Camera3D>.Instance.GetComponent<Moments.Recorder>();
        }
        if (recorder == null) {
            gameObject.SetActive(false);
            return;
        }

	    // For example, a preferred height of 100 with an aspect ratio of 1.5 gives a width of 150.
	    thumbnailLayout.preferredWidth = thumbnailLayout.preferredHeight * recorder.AspectRatio;

        ThumbnailReplayReady();
    }

    public void ThumbnailReplayReady() {
        base.interactable = true;
        spinner.SetActive(false);
        thumbnailReplay.enabled = true;
        text.text = I2.Loc.LocalizationManager.GetTranslation("ui_savereplay");
        SetProgressBar(0f);

        UIButtonStyle buttonStyle = GetComponent<UIButtonStyle>();
        if (buttonStyle != null)
        {
            buttonStyle.Bounce();
        }
    }

    public void SaveReplay() {
        text.text = I2.Loc.LocalizationManager.GetTranslation("ui_preparingreplay");
        // Stays disabled until OnReplaySaved sets enabled back to true.
        enabled = false;
        spinner.SetActive(true);
    }

    public void OnReplayProcessingDone() {
        replayStartedProcessing = false;
        replayStartedSaving = true;
        SetProgressBar(0.1f);
        text.text = I2.Loc.LocalizationManager.GetTranslation("ui_savingreplay");
    }

    public void OnReplaySaved() {
        text.text = I2.Loc.LocalizationManager.GetTranslation("ui_savedreplay");
        spinner.SetActive(false);
        replayStartedSaving = false;
        replayStartedProcessing = false;
        replaySaved = true;
        base.enabled = true;
        SetProgressBar(1f);
    }

    /// <summary>
    /// Clamped to 0..1. Zero hides the bar, and any other value shows it scaled on x, so 0.1 fills
    /// a tenth of its width.
    /// </summary>
    public void SetProgressBar(float progress) {
        progress = UnityEngine.Mathf.Clamp01(progress);
        
        if (progress == 0f) {
            progressBar.gameObject.SetActive(false);
        }
        else {
            progressBar.gameObject.SetActive(true);
        }
        progressBar.transform.localScale = new UnityEngine.Vector3(progress, 1f, 1f);
    }
}
