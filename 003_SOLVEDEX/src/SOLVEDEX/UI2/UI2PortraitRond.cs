/*
 * Picks portrait sprites for characters from UI2CreatureCatalog and puts them on UI images,
 * keeping them current for generated characters. Poser and PoserLeCorps first hand the image to
 * UI2PortraitSuivi.Observer with a callback that reruns the same call, then set the sprite they
 * found or the given fallback. UI2PortraitSuivi sits on the image and listens to the package and
 * thumbnail readiness events, repainting when an event names its id. It also keeps a static
 * registry of which images show which id, and once a second it asks for the package again while
 * UI2CreaturesDeStudio does not know the id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    #region Portrait
    public static class UI2Portrait
    {
        public static Sprite Carre(string identifiant)
        {
            return UI2CreatureCatalog.PortraitCarre(identifiant);
        }

        public static Sprite CarreDuJoueur()
        {
            return Carre(UI2Stubs.CreatureNom);
        }

        /// <summary>
        /// A null character gives null; the character's own idle sprite wins over the catalog entry
        /// for its type.
        /// </summary>
        public static Sprite CarreDeLaCoquille(Character personnage)
        {
            if (personnage == null)
            {
                return null;
            }

            return personnage.scoresSpriteIdle != null
                ? personnage.scoresSpriteIdle
                : UI2CreatureCatalog.PortraitCarreDuType(personnage.characterType);
        }

        public static Sprite CorpsEntier(string identifiant)
        {
            var enPied = UI2CreatureCatalog.PortraitEnPied(identifiant);
            // Falls back to the square portrait when no full-body image exists.
            return enPied != null ? enPied : UI2CreatureCatalog.PortraitCarre(identifiant);
        }

        public static bool PoserLeCorps(
            UnityEngine.UI.Image cible,
            string identifiant,
            Sprite repli,
            Color teinteRepli,
            System.Action<bool> apresPose = null)
        {
            if (cible == null)
            {
                return false;
            }

            // Observer runs before the lookup so a later readiness event reruns this exact call.
            // That rerun calls Observer again with the same id, which only replaces the callback
            // because the tracker is already subscribed.
            UI2PortraitSuivi.Observer(cible, identifiant,
                () => PoserLeCorps(cible, identifiant, repli, teinteRepli, apresPose));
            var enPied = CorpsEntier(identifiant);
            if (enPied != null)
            {
                cible.sprite = enPied;
                cible.color = Color.white;
                cible.preserveAspect = true;
                UI2MasqueDeForme.Assurer(cible);
                apresPose?.Invoke(true);
                return true;
            }

            // The fallback path leaves preserveAspect and the shape mask as they were.
            cible.sprite = repli;
            cible.color = teinteRepli;
            apresPose?.Invoke(false);
            return false;
        }

        public static bool Poser(UnityEngine.UI.Image cible, string identifiant, Sprite repli, Color teinteRepli,
            System.Action<bool> apresPose = null)
        {
            if (cible == null)
            {
                return false;
            }

            UI2PortraitSuivi.Observer(cible, identifiant,
                () => Poser(cible, identifiant, repli, teinteRepli, apresPose));

            // Uses only the square portrait, never the full-body one.
            var carre = Carre(identifiant);
            if (carre != null)
            {
                cible.sprite = carre;
                cible.color = Color.white;
                cible.preserveAspect = true;
                UI2MasqueDeForme.Assurer(cible);
                apresPose?.Invoke(true);
                return true;
            }

            cible.sprite = repli;
            cible.color = teinteRepli;
            apresPose?.Invoke(false);
            return false;
        }

        public const string CarreAbsentTag = "UI2_PORTRAIT_ABSENT";
    }
    #endregion
    #region Suivi
    [DisallowMultipleComponent]
    public sealed class UI2PortraitSuivi : MonoBehaviour
    {
        private string identifiant;

        private System.Action repeindre;

        private bool abonne;

        private double prochainEssai;
        /// <summary>
        /// Shared by all trackers and keyed case-insensitively; an id's entry is removed when its
        /// last tracker leaves.
        /// </summary>
        private static readonly Dictionary<string, HashSet<UI2PortraitSuivi>> montrees =
            new Dictionary<string, HashSet<UI2PortraitSuivi>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Destroyed components compare equal to null in Unity, so they are skipped along with
        /// inactive ones.
        /// </summary>
        public static bool EstMontree(string id)
        {
            HashSet<UI2PortraitSuivi> vues;
            if (string.IsNullOrEmpty(id) || !montrees.TryGetValue(id, out vues))
            {
                return false;
            }

            foreach (var instance in vues)
            {
                if (instance != null && instance.isActiveAndEnabled)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void NotifierUnRendu(string id)
        {
            HashSet<UI2PortraitSuivi> vues;
            if (!montrees.TryGetValue(id, out vues))
            {
                return;
            }

            // Iterates over a copy so a repaint that adds or removes trackers does not break the
            // enumeration.
            foreach (var instance in new List<UI2PortraitSuivi>(vues))
            {
                if (instance != null)
                {
                    instance.SurPaquet(id);
                }
            }
        }

        public static void Observer(UnityEngine.UI.Image image, string id, System.Action poser)
        {
            if (image == null)
            {
                return;
            }

            var existant = image.GetComponent<UI2PortraitSuivi>();
            // For a non-generated id an existing tracker is detached but left on the object, and
            // no tracker is added.
            if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(id))
            {
                if (existant != null)
                {
                    existant.SeDesabonner();
                    existant.identifiant = null;
                    existant.repeindre = null;
                }

                return;
            }

            if (existant == null)
            {
                existant = image.gameObject.AddComponent<UI2PortraitSuivi>();
            }

            // Unsubscribing before the id is overwritten matters, because SeDesabonner removes the
            // registry entry under the current id.
            if (!string.Equals(existant.identifiant, id, System.StringComparison.OrdinalIgnoreCase))
            {
                existant.SeDesabonner();
            }

            existant.identifiant = id;
            existant.repeindre = poser;
            // Does nothing while the object is inactive; OnEnable subscribes later.
            existant.SAbonner();
        }

        private void SAbonner()
        {
            // The flag keeps the handlers from being added twice.
            if (abonne || !isActiveAndEnabled || string.IsNullOrEmpty(identifiant))
            {
                return;
            }

            UI2PaquetsDePersonnage.PaquetPret += SurPaquet;
            UI2PaquetsDePersonnage.PaquetRefuse += SurPaquet;
            UI2VignettesDeStudio.Prete += SurPaquet;
            UI2VignettesLocales.Prete += SurPaquet;
            HashSet<UI2PortraitSuivi> vues;
            if (!montrees.TryGetValue(identifiant, out vues))
            {
                montrees[identifiant] = vues = new HashSet<UI2PortraitSuivi>();
            }

            vues.Add(this);
            abonne = true;
        }

        private void SeDesabonner()
        {
            HashSet<UI2PortraitSuivi> vues;
            if (!string.IsNullOrEmpty(identifiant) && montrees.TryGetValue(identifiant, out vues))
            {
                vues.Remove(this);
                if (vues.Count == 0)
                {
                    montrees.Remove(identifiant);
                }
            }

            if (abonne)
            {
                UI2PaquetsDePersonnage.PaquetPret -= SurPaquet;
            }

            if (abonne)
            {
                UI2PaquetsDePersonnage.PaquetRefuse -= SurPaquet;
            }

            if (abonne)
            {
                UI2VignettesDeStudio.Prete -= SurPaquet;
            }

            if (abonne)
            {
                UI2VignettesLocales.Prete -= SurPaquet;
            }

            abonne = false;
        }

        private void OnEnable()
        {
            SAbonner();
            // Repaints at once so the image catches up with any event missed while disabled.
            repeindre?.Invoke();
        }

        private void OnDisable()
        {
            SeDesabonner();
            if (!string.IsNullOrEmpty(identifiant))
            {
                // The sprite is cleared only for tracked ids; OnEnable paints it again.
                GetComponent<UnityEngine.UI.Image>().sprite = null;
            }
        }

        private void OnDestroy()
        {
            SeDesabonner();
            repeindre = null;
        }

        private void SurPaquet(string id)
        {
            // Static events can still reach a destroyed component, and this != null filters it out
            // through Unity's null comparison.
            if (this != null && isActiveAndEnabled && string.Equals(id, identifiant, System.StringComparison.OrdinalIgnoreCase))
            {
                repeindre?.Invoke();
            }
        }

        private void Update()
        {
            // Runs at most once per second of unscaled real time. prochainEssai starts at 0, so
            // the first frame checks at once.
            if (Time.realtimeSinceStartupAsDouble < prochainEssai || string.IsNullOrEmpty(identifiant))
            {
                return;
            }

            prochainEssai = Time.realtimeSinceStartupAsDouble + 1.0;
            if (UI2CreaturesDeStudio.EstConnue(identifiant))
            {
                return;
            }

            UI2PaquetsDePersonnage.RetenterSiNecessaire(identifiant);
        }
    }
    #endregion
}
