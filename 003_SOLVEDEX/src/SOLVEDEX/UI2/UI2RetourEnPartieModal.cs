using System;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2RetourEnPartieModal : la modale de retour en partie. Elle peint un emblème (socle, glyphe,
    /// anneau tournant, éclats), un titre et un corps selon l'état et l'origine, une ligne de statut,
    /// et une seule action : abandonner la partie. Un clic hors du panneau ne la ferme pas.
    /// </summary>
    public sealed class UI2RetourEnPartieModal : UI2MenuBase
    {
        public const string CatalogName = "UI2RetourEnPartieModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2RetourEnPartieModal";

        // Le socle de l'emblème, et la hauteur hors contenu de la modale selon que l'action
        // est visible ou non. Donnée de prefab.
        public UnityEngine.UI.Image embleme;
        public UnityEngine.Sprite socleBase, socleJaune, socleReconnexion;
        public UI2ModaleHauteurVivante hauteurVivante;
        public float horsContenuAvecGeste, horsContenuSansGeste;

        // L'emblème : glyphe selon l'état, anneau tournant, éclats ; titre et corps traduits.
        public UnityEngine.UI.Image glyphe;
        public UnityEngine.Sprite[] glyphes;
        public UnityEngine.RectTransform anneau, arc;
        public UnityEngine.GameObject[] eclats;
        public TMPro.TextMeshProUGUI titre;
        public TMPro.TextMeshProUGUI corps;

        // La ligne de statut, masquée quand son texte est vide.
        public UnityEngine.RectTransform statut;
        public UnityEngine.UI.Image statutFond;
        public UnityEngine.UI.Image statutGlyphe;
        public TMPro.TextMeshProUGUI statutTexte;
        public UnityEngine.Sprite statutGlypheActivite, statutGlypheSucces;

        public UI2ButtonStyle boutonAbandonner;

        // La légende sous le bouton, visible avec lui.
        public TMPro.TextMeshProUGUI legende;

        public UI2RegionDeFocus region;

        private UI2RetourEnPartie.Instantane instantane;

        public override bool SeFermeAuClicHorsDuPanneau => false;

        public UI2RetourEnPartie.Etat EtatCourant => UI2RetourEnPartie.EtatDe(instantane);

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            // The -1 sentinel matches no real state, so the next Peindre always repaints the shape
            // even when the state is unchanged since the last opening.
            etatPeint = (UI2RetourEnPartie.Etat)(-1); // repeindre à la prochaine ouverture
            // Clearing the painted status forces the status line to be rewritten and its
            // visibility reapplied on reopening.
            statutPeint = null;
            Peindre();
        }

        /// Le dernier état peint : la forme n'est repeinte que lorsqu'il ou l'origine change.
        private UI2RetourEnPartie.Etat etatPeint = (UI2RetourEnPartie.Etat)(-1);

        private bool cable;

        private void CablerUneFois()
        {
            // Init runs on every opening; the flag stops the Abandonner listener from being added
            // again, which would fire it several times per click.
            if (cable) return;
            cable = true;
            var abandon = boutonAbandonner != null ? boutonAbandonner.GetComponent<Button>() : null;
            if (abandon != null) Lier(abandon, Abandonner);
        }

        /// Pose un nouvel instantané et repeint la modale.
        public void Poser(UI2RetourEnPartie.Instantane nouvel)
        {
            instantane = nouvel;
            Peindre();
        }

        /// Repeint la forme si l'état ou l'origine a changé, puis la ligne de statut si son texte a changé.
        private void Peindre()
        {
            var etat = UI2RetourEnPartie.EtatDe(instantane);
            var langue = UI2Strings.CurrentLanguageCode();
            // The shape depends on both the state and the origin, so a change in either one
            // triggers a repaint; status text alone never does.
            if (etat != etatPeint
                || instantane.DepuisLAccueil != originePeinte)
            {
                etatPeint = etat;
                originePeinte = instantane.DepuisLAccueil;
                PeindreLaForme(etat, langue);
            }
            var statutTexte = UI2RetourEnPartie.Statut(instantane, langue);
            // Ordinal comparison means a status that differs only in case or culture still counts
            // as changed and is repainted.
            if (!string.Equals(statutTexte, statutPeint, StringComparison.Ordinal))
            {
                statutPeint = statutTexte;
                if (this.statutTexte != null) this.statutTexte.text = statutTexte;
                if (statut != null)
                {
                    var visible = !string.IsNullOrEmpty(statutTexte);
                    if (statut.gameObject.activeSelf != visible) statut.gameObject.SetActive(visible);
                    // Rebuilding immediately lets the row take its new height in this frame rather
                    // than the next, after the text or visibility changes.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(statut); // la rangée VA s'allonger
                }
            }
        }

        private bool originePeinte;
        private string statutPeint;

        private void PeindreLaForme(UI2RetourEnPartie.Etat etat, string langue)
        {
            var depuisAccueil = instantane.DepuisLAccueil;
            if (titre != null)
            {
                var terme = UI2RetourEnPartie.TermeDuTitre(etat, depuisAccueil);
                titre.text = UI2Strings.Resolve(terme, langue, titre.text);
            }
            if (corps != null)
            {
                var terme = UI2RetourEnPartie.TermeDuCorps(etat, depuisAccueil);
                corps.text = UI2Strings.Resolve(terme, langue, corps.text);
            }
            // The reconnection base is used only when its sprite is assigned; without it the code
            // falls back to the yellow or plain base.
            var emblemeDepart = UI2RetourEnPartie.EmblemePeint(etat, depuisAccueil) && socleReconnexion != null;
            if (embleme != null)
            {
                var socle = emblemeDepart ? socleReconnexion
                    : UI2RetourEnPartie.EmblemeJaune(etat) ? socleJaune : socleBase;
                if (socle != null && embleme.sprite != socle) embleme.sprite = socle;
            }
            if (glyphe != null)
            {
                // The glyph is hidden exactly when the reconnection base shows, so it is toggled
                // only when its active flag still equals that condition.
                if (glyphe.gameObject.activeSelf == emblemeDepart) // masqué sous le socle de reconnexion
                    glyphe.gameObject.SetActive(!emblemeDepart);
                var sprite = SpriteDuGlyphe(UI2RetourEnPartie.GlypheDe(etat, depuisAccueil));
                if (sprite != null && glyphe.sprite != sprite) glyphe.sprite = sprite;
            }
            if (anneau != null)
            {
                var tourne = UI2RetourEnPartie.AnneauTourne(etat);
                if (anneau.gameObject.activeSelf != tourne) anneau.gameObject.SetActive(tourne);
            }
            if (eclats != null)
            {
                var present = UI2RetourEnPartie.Eclats(etat);
                for (var i = 0; i < eclats.Length; i++)
                    if (eclats[i] != null && eclats[i].activeSelf != present) eclats[i].SetActive(present);
            }
            // La ligne de statut : teinte et glyphe de succès, ou d'activité sinon.
            var succes = UI2RetourEnPartie.StatutEnSucces(etat);
            if (statutFond != null) statutFond.color = succes ? UI2Clair.SuccesPale : UI2Clair.Teinte;
            if (statutGlyphe != null)
            {
                var sprite = succes ? statutGlypheSucces : statutGlypheActivite;
                if (sprite != null) statutGlyphe.sprite = sprite;
                statutGlyphe.color = succes ? UI2Clair.Succes : UI2Clair.EncreDouce;
            }
            // L'action Abandonner et sa légende suivent l'état.
            var abandonnerVisible = UI2RetourEnPartie.PeutAbandonner(etat);
            if (boutonAbandonner != null && boutonAbandonner.gameObject.activeSelf != abandonnerVisible)
                boutonAbandonner.gameObject.SetActive(abandonnerVisible);
            if (legende != null && legende.gameObject.activeSelf != abandonnerVisible)
                legende.gameObject.SetActive(abandonnerVisible);
            // La hauteur hors contenu suit la présence de l'action.
            if (hauteurVivante != null && horsContenuAvecGeste > 0f)
            {
                var horsVivant = abandonnerVisible ? horsContenuAvecGeste : horsContenuSansGeste;
                // Approximately avoids relayouts caused by float noise; Reposer runs only when the
                // height really changes.
                if (!Mathf.Approximately(hauteurVivante.hauteurHorsContenu, horsVivant))
                {
                    hauteurVivante.hauteurHorsContenu = horsVivant;
                    hauteurVivante.Reposer();
                }
            }
        }

        /// Les noms des glyphes, dans l'ordre du tableau glyphes.
        public static readonly string[] NomsDesGlyphes =
        {
            "ArrowsClockwise", "Hourglass", "Play", "GameController",
        };

        /// Le sprite du glyphe nommé — null sans le tableau du prefab ou pour un nom inconnu.
        public Sprite SpriteDuGlyphe(string nom)
        {
            if (glyphes == null) return null;
            // The loop stops at the shorter of the two arrays, so a short prefab array yields null
            // for the names beyond it.
            for (var i = 0; i < NomsDesGlyphes.Length && i < glyphes.Length; i++)
                if (string.Equals(NomsDesGlyphes[i], nom, StringComparison.Ordinal)) return glyphes[i];
            return null;
        }

        /// Fait tourner l'arc, un tour par seconde, tant que l'anneau est visible,
        /// sauf quand le mouvement est désactivé.
        private void Update()
        {
            // The isPlaying check keeps the arc from turning in the editor outside play mode.
            if (!UnityEngine.Application.isPlaying || arc == null || anneau == null
                || !anneau.gameObject.activeInHierarchy) return;
            var vitesse = 1f;
            if (vitesse <= 0f || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive) return;
            // With vitesse 1, the arc turns -360° per second of unscaled time, clockwise, and
            // keeps turning while the game is paused.
            arc.Rotate(0f, 0f, -360f * Time.unscaledDeltaTime / vitesse);
        }

        public const string AbandonTag = "UI2_RETOUR_ABANDON";

        public static Func<string, bool> AbandonHook { get; set; }

        /// <summary>
        /// Abandonne la partie : passe par AbandonHook s'il est posé, sinon par le coordinateur
        /// de reconnexion. Sans effet quand l'état ne permet pas l'abandon.
        /// </summary>
        public void Abandonner()
        {
            // PeutAbandonner is checked again here because the button can still be clicked in the
            // frame before the repaint hides it.
            if (!UI2RetourEnPartie.PeutAbandonner(EtatCourant)) return; // terminé : un no-op
            var hook = AbandonHook;
            // When AbandonHook is set it replaces the coordinator entirely; without a hook or a
            // coordinator, accepte stays false.
            var accepte = hook != null
                ? hook("abandon-joueur")
                : OnlineRejoinCoordinator.Instance != null
                    && OnlineRejoinCoordinator.Instance.Abandon("abandon-joueur");
            Debug.Log("[BBBUI2] " + AbandonTag + " etat=" + EtatCourant + " accepte=" + (accepte ? 1 : 0));
        }
    }
}
