using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Icône du chat posée sur le hub. Son seul travail : basculer la zone
    /// du salon sous le bouton, et signaler quand il y a eu quelque chose de
    /// neuf sans que le joueur l'ait vu.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2IconeChatLobby : MonoBehaviour
    {
        public UI2ButtonStyle bouton;
        public Image pastille;
        public UI2ZoneChatLobby zone;

        /// <summary>
        /// Durée d'un aller-retour du halo : assez lent pour ne pas paraître
        /// une erreur, assez vif pour se voir.
        /// </summary>
        public const float DureeDePulsation = 1.6f;

        /// <summary>
        /// Le halo ne s'éteint jamais du tout : un message non lu reste lisible
        /// dans un coin du regard, il ne disparaît pas tout seul.
        /// </summary>
        public const float AlphaBas = 0.45f;
        public const float AlphaHaut = 1f;

        private bool cable;
        private Color couleur;

        private UI2HoteDEcran hoteDEcran;

        private void Awake()
        {
            Cabler();
        }

        private void OnEnable()
        {
            Cabler();
            Appliquer();
        }

        public void Cabler()
        {
            // Both Awake and OnEnable call this; the flag keeps the click listener from being
            // added twice.
            if (cable || bouton == null) return;
            cable = true;
            bouton.GetComponent<Button>().onClick.AddListener(Basculer);
            // The base colour is read once. Each pulse multiplies this stored alpha, so rereading
            // the tinted colour would compound the fade.
            if (pastille != null) couleur = pastille.color;
        }

        public void Basculer()
        {
            if (zone != null) zone.Basculer();
        }

        /// <summary>
        /// Vrai s'il y a, dans un salon, un message que le joueur n'a pas vu.
        /// C'est un fait de `UI2ChatSalon`, pas une logique propre à l'icône.
        /// </summary>
        public static bool QuelqueChoseDeNeuf
        {
            get { return UI2ChatSalon.NonLu; }
        }

        /// <summary>Neuf ET que le joueur ne le regarde pas déjà.</summary>
        public static bool NeufHorsDeCeQueLeJoueurRegarde
        {
            get { return UI2ChatSalon.NonLu && !UI2ChatSalon.PanneauOuvert; }
        }

        private void Update()
        {
            if (hoteDEcran.EstCache(this)) return;
            Appliquer();
        }

        public void Appliquer()
        {
            if (pastille == null) return;
            // The badge shows only for unread messages while the chat panel is closed.
            pastille.gameObject.SetActive(NeufHorsDeCeQueLeJoueurRegarde);
            Teinter(pastille, couleur, PhaseDePulsation());
        }

        /// <summary>Phase du halo, entre `AlphaBas` et `AlphaHaut`, respectant les motions réduites.</summary>
        public static float PhaseDePulsation()
        {
            float duree = UI2Motion.Duree(DureeDePulsation);
            // A zero duration (reduced motion) holds the badge steady at full opacity.
            if (duree <= 0f) return AlphaHaut;
            // Unscaled time keeps the pulse running when timeScale is 0. Scaling by 2/duree makes
            // one full round trip last duree: 0.8 s up and 0.8 s down for 1.6.
            float aller = Mathf.PingPong(Time.unscaledTime * 2f / duree, 1f);
            return Mathf.Lerp(AlphaBas, AlphaHaut, Mathf.SmoothStep(0f, 1f, aller));
        }

        /// <summary>Couleur de l'image avec son alpha multiplié par l'opacité donnée.</summary>
        public static void Teinter(Image cible, Color couleur, float alpha)
        {
            if (cible == null) return;
            // Only alpha is scaled. Example: base alpha 0.8 at phase 0.45 gives 0.36.
            couleur.a *= alpha;
            cible.color = couleur;
        }

    }
}
