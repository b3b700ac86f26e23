/*
 * Shows a floating UI marker that tracks a player on screen with their remaining seek attempts.
 * Init binds the player, builds a translucent, darkened background from the character colour, and
 * hides the bar. LateUpdate projects the player's world position into the parent rect and
 * refreshes the count. Update flashes the background while one attempt remains. Show, Hide and
 * Pulse each fire one Animator trigger and clear the other two.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SeekAttemptBar : MonoBehaviour
{    
    public Player player;
    public TextMeshProUGUI text;
    public Animator anim;
    public Image background;
    private Color backgroundColor;
    private Color flashColor = new Color(1.0f, 0.5f, 0.5f);
    public AnimationCurve flashCurve;
    private float flashTimer;
    private const float flashDur = 0.5f;

    RectTransform parentRect;

    void Start()
    {
        parentRect = transform.parent.GetComponent<RectTransform>();
    }

    public void Init(Player player)
    {
        this.player = player;
        background = GetComponent<Image>();
        GetComponent<RectTransform>().localScale = Vector3.one;

        HSBColor hsb = HSBColor.FromColor(player.character.Color);
        hsb.a = 0.9f;
        // Brightness is capped at 0.7, so a value of 0.9 becomes 0.7 while 0.5 stays, keeping the
        // backdrop dark behind white text.
        hsb.b = Mathf.Min(hsb.b, 0.7f);

        backgroundColor = hsb.ToColor();

        gameObject.SetActive(false);
    }

    void Update()
    {
        if (player != null && player.seekAttemptsRemaining == 1) {
            // Wraps every flashDur seconds, so the curve is sampled over 0 to 1 on each
            // half-second cycle.
            flashTimer = (flashTimer + Time.deltaTime) % flashDur;
            background.color = Color.Lerp(backgroundColor, flashColor, flashCurve.Evaluate(flashTimer / flashDur));
        } else {
            background.color = backgroundColor;
        }
    }

    void LateUpdate()
    {
        FollowCandidate();
    }

    void FollowCandidate()
    {
        if (player != null)
        {
            Vector2 vector2;
            if (parentRect == null)
                parentRect = transform.parent.GetComponent<RectTransform>();
            Vector2 vector2_2 = Camera3D.Instance.gameCamera.WorldToScreenPoint(player.transform.position);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(this.parentRect, vector2_2, Camera3D.Instance.gameCamera, out vector2);
            // Sits 100 units above the player in the parent's local space.
            transform.localPosition = vector2 + new Vector2(0.0f,100.0f);
            text.text = player.seekAttemptsRemaining.ToString();
        }
        else
        {
            return;
        }
    }

    public void ShowSeekAttemptBar()
    {
        gameObject.SetActive(true);
        FollowCandidate();
        anim.ResetTrigger("Hide");
        anim.SetTrigger("Show");
        anim.ResetTrigger("Pulse");
    }

    public void HideSeekAttemptBar()
    {
        anim.ResetTrigger("Show");
        anim.SetTrigger("Hide");
         anim.ResetTrigger("Pulse");
    }

    public void PulseSeekBar()
    {
        anim.ResetTrigger("Show");
        anim.ResetTrigger("Hide");
        anim.SetTrigger("Pulse");
    }
}
