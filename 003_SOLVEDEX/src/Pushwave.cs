/*
 * An expanding ring that shoves players away from its centre and removes itself after decayTime.
 * Awake caches the appearance child and the collider diameter, then starts the Decay coroutine.
 * Update grows the visual and fades its alpha, both on one shared timer. Decay removes the wave
 * from the GameManager's activeExplosives list and destroys it.
 */
using UnityEngine;
using System.Collections;
using SOLVEDEX;

public class Pushwave : MonoBehaviour
{
    GameObject appearance;
    Renderer appearanceRenderer;
    float expandTimer; //Start at 0, when == expandDuration, expanding is done
    float wavesize;

    public float decayTime = 1;
    public float expandDuration = 0.5f;

    public Player discOwner;

    public Color color = new Color(1,1,1);

    Player player;

    void Awake()
    {
        appearance = transform.Find("Appearance").gameObject;
        appearanceRenderer = appearance.GetComponent<Renderer>();
        wavesize = GetComponent<CircleCollider2D>().radius * 2;

        appearanceRenderer.material.color = color;

        StartCoroutine(Decay());
    }

    void Update()
    {
        if (expandTimer < expandDuration)
        {
            float progress = expandTimer / expandDuration;

            // The scale grows from 5 to the collider diameter over expandDuration.
            float size = Mathf.Lerp(5, wavesize * 1f, progress);
            appearance.transform.localScale = new Vector3(size, size, 1);
        }

        if (expandTimer < decayTime)
        {
            // Alpha drops from 0.2 to 0 along an ExpoIn curve, so the ring stays visible for most
            // of decayTime and vanishes near the end.
            appearanceRenderer.material.SetAlpha(Mathf.Lerp(0.2f, 0f, Easing.ExpoIn(expandTimer / decayTime)));
        }
        expandTimer += Time.deltaTime;
    }

    void OnTriggerEnter2D(Collider2D collider)
    {
        if (collider.gameObject.layer == LayerMask.NameToLayer("Player"))
        {
            player = collider.GetComponent<Player>();
            // Dashing players are not pushed.
            if (!player.IsDashing)
            {
                player.SetKiller(discOwner, Actor.KillerType.Push, 2f);
                Vector2 diff = collider.transform.position - transform.position;
                // Push strength falls off with distance: 75 at the centre and 50 at the collider
                // edge, where the distance equals the radius.
                player.StartPushback(diff.normalized * 25 * (3 - diff.magnitude / (wavesize * 0.5f)) , 0.5f, 0.25f);
            }
        }
    }

    IEnumerator Decay()
    {
        yield return new WaitForSeconds(decayTime);
        Singleton<GameManager>.Instance.activeExplosives.Remove(gameObject);
        Destroy(gameObject);
    }
}
