using System;
using SOLVEDEX.MiseAJour;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Marque une piece comme variante compacte d'un ecran, d'une modale ou d'une brique, et
    /// regroupe les regles qui ne s'appliquent qu'aux variantes : chemins de chargement,
    /// plancher de lisibilite des textes et plancher des cibles tactiles.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2VarianteCompacte : MonoBehaviour
    {
        /// <summary>Le dossier, sous un dossier de ressources, ou vivent les variantes cuites.</summary>
        public const string DossierRessources = "UI2/Compact";

        /// <summary>Le sous-dossier des variantes de briques.</summary>
        public const string DossierBriques = "UI2/Compact/Briques";

        /// <summary>Le tag d'une variante enregistree sans prefab d'origine.</summary>
        public const string AbsenteTag = "UI2_COMPACT_ABSENT";

        /// <summary>
        /// Le chemin Resources du prefab d'origine — celui que reclament les ecrans, les modales
        /// et les briques. Celui de la racine, si la piece est imbriquee.
        /// </summary>
        public string source;

        /// <summary>L'empreinte de l'origine au moment de la cuisson.</summary>
        public string empreinteSource;

        /// <summary>La version des regles communes appliquees.</summary>
        public int versionDesRegles;

        /// <summary>L'empreinte des entrees de la cuisson : le jeu des regles et les reglages de chaque piece.</summary>
        public string empreinteVariante;

        /// <summary>Un jour entre deux cibles.</summary>
        public const float JourEntreCibles = 1f;

        /// <summary>Les noms des ecrans et des modales qui ont une variante compacte.</summary>
        private static readonly string[] EcransAvecVariante = new[]
        {
            "UI2TitleScreen", "UI2SettingsScreen", "UI2CollectionScreen", "UI2PassScreen",
            "UI2SocialScreen", "UI2MailboxScreen", "UI2ConfirmModal", "UI2AlertModal", "UI2ResetModal",
            "UI2MiseAJourModal", "UI2NoticeEntrainementModal", "UI2PreparationContenuModal",
            "UI2LeaveMatchModal", "UI2RejoinModal", "UI2RetourEnPartieModal", "UI2RenameScreen",
            "UI2FeedbackScreen", "UI2SuppressionCompteModal", "UI2PreuveModal", "UI2CessionModal",
            "UI2RenommerCreationModal", "UI2PanneDeCreationModal", "UI2PublicationModal",
            "UI2SignalerCreationModal", "UI2ReadyCheckModal", "UI2TokenInfoModal", "UI2LoginModal",
            "UI2CodeModal", "UI2JoinScreen", "UI2LobbyScreen", "UI2LobbyDuosScreen", "UI2LobbyTriosScreen",
            "UI2LobbySettingsScreen", "UI2ScoreTabScreen", "UI2ScoreTeamScreen",
            "UI2RoundTitleScreen", "UI2PresentationScreen", "UI2MatchMenuScreen", "UI2HudScreen",
            "UI2CarteDeJoueurScreen", "UI2InspectScreen", "UI2AccountScreen", "UI2HowToScreen",
            "UI2AjustementScreen",
            "UI2GalleryScreen", "UI2GalleryViewModal", "UI2OnboardingJetonScreen",
            "UI2AtelierScreen", "UI2ApercuAtelierScreen", "UI2EcrinScreen",
            "UI2ResultatsScreen", "UI2MomentDeRecompenseScreen",
            "UI2BoutiqueScreen", "UI2ConfirmationDAchat", "UI2Recharge",
            "UI2PageDesCreatures", "UI2PageDuProfil",
            "UI2PageDesDefis"
        };

        /// <summary>Les noms des briques qui ont une variante compacte.</summary>
        private static readonly string[] BriquesAvecVariante = new[]
        {
            "BulleRecompense", "LigneReglage", "LigneDemande", "LigneLivraison",
            "CarteActualite", "CartePodium", "LigneScore", "BlocEquipe", "PlaqueEquipier",
            "EtiquetteFlottante"
        };

        /// <summary>Vrai si l'ecran ou la modale de ce nom a une variante compacte.</summary>
        public static bool ConnaitLEcran(string nomDuPrefab)
        {
            // Names are matched exactly and case-sensitively, with no folder, so a null or
            // path-qualified name never matches.
            for (int i = 0; i < EcransAvecVariante.Length; i++)
            {
                if (string.Equals(EcransAvecVariante[i], nomDuPrefab, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Vrai si la brique de ce nom a une variante compacte.</summary>
        public static bool ConnaitLaBrique(string nomDeBrique)
        {
            for (int i = 0; i < BriquesAvecVariante.Length; i++)
            {
                if (string.Equals(BriquesAvecVariante[i], nomDeBrique, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Le chemin Resources de la variante d'un ecran ou d'une modale, selon le prefab qu'on charge.</summary>
        public static string CheminDeLEcran(string prefabResourcePath)
        {
            string nom = NomDuPrefab(prefabResourcePath);
            // Only the last segment of the path is kept, so "UI2/Screens/UI2TitleScreen" becomes
            // "UI2/Compact/UI2TitleScreen"; the source folders are dropped.
            return string.IsNullOrEmpty(nom) ? null : DossierRessources + "/" + nom;
        }

        /// <summary>Le chemin de la variante cuite d'une brique, ou <c>null</c> sans nom.</summary>
        public static string CheminDeLaBrique(string nomDeBrique)
        {
            if (string.IsNullOrEmpty(nomDeBrique)) return null;
            return DossierBriques + "/" + nomDeBrique;
        }

        /// <summary>
        /// Le chemin de la variante compacte, si l'appareil est compact et si le tableau la connait —
        /// le chemin d'origine dans tous les autres cas.
        /// </summary>
        public static string CheminAInstaller(string prefabResourcePath, bool appareilCompact)
        {
            // Any unknown or unreadable name falls back to the path as given, including null.
            return !appareilCompact || !ConnaitLEcran(NomDuPrefab(prefabResourcePath))
                ? prefabResourcePath
                : CheminDeLEcran(prefabResourcePath);
        }

        private static string NomDuPrefab(string prefabResourcePath)
        {
            if (string.IsNullOrEmpty(prefabResourcePath)) return null;

            // A path with no slash is already a bare name; a trailing slash leaves an empty name,
            // which gives null.
            int derniereBarre = prefabResourcePath.LastIndexOf('/');
            string nom = derniereBarre >= 0 ? prefabResourcePath.Substring(derniereBarre + 1) : prefabResourcePath;
            return string.IsNullOrEmpty(nom) ? null : nom;
        }

        /// <summary>Vrai si le composant se trouve sous une variante compacte.</summary>
        public static bool EstUneVariante(Component composant)
        {
            // The search also looks at the component's own object and at inactive parents, so a
            // piece that is still hidden is recognised.
            return composant != null && composant.GetComponentInParent<UI2VarianteCompacte>(true) != null;
        }

        /// <summary>Le corps visuel minimal d'un texte de variante.</summary>
        private const float VrillesParPixel = 17f;

        /// <summary>La taille minimale, a l'ecran, d'une cible tactile.</summary>
        private const float CibleMinimum = 66f;

        /// <summary>
        /// Le facteur qui porte le corps visuel d'un texte de variante au plancher de lisibilite,
        /// ou <c>1</c> s'il n'y a rien a lever.
        /// </summary>
        public static float FacteurDePlancher(Component texte, float corps)
        {
            // Returns 1 outside variants, so callers can multiply by it without checking first.
            if (texte == null || corps <= 0f || !EstUneVariante(texte)) return 1f;

            float echelle = EchelleVisuelle(texte.transform);
            float visuel = corps * echelle;

            // Below 0.01 no factor is given, to avoid a huge one. Example: size 12 at visual scale
            // 0.5 shows as 6, so the factor is 17 / 6 ≈ 2.83.
            return visuel <= 0.01f || visuel >= VrillesParPixel ? 1f : VrillesParPixel / visuel;
        }

        /// <summary>
        /// Leve les typographies d'une variante sous le plancher de lisibilite, puis agrandit leur
        /// boite pour que la ligne y tienne.
        /// </summary>
        public static void PlancherDesTextes(Component piece)
        {
            if (piece == null || !EstUneVariante(piece)) return;

            // Inactive texts are skipped. Texts named "Compteur" and empty texts are left at their
            // size.
            TMP_Text[] tous = piece.GetComponentsInChildren<TMP_Text>(false);
            for (int i = 0; i < tous.Length; i++)
            {
                TMP_Text t = tous[i];
                if (t == null || t.name == "Compteur" || string.IsNullOrEmpty(t.text)) continue;

                // With auto-sizing, the minimum is the smallest size the text can shrink to, so
                // that is the one held to the floor.
                float avant = t.enableAutoSizing ? t.fontSizeMin : t.fontSize;
                float k = FacteurDePlancher(t, avant);
                if (k <= 1f) continue;

                RectTransform rt = t.rectTransform;
                // The height is measured before the size changes; it is the text's old height,
                // used to place the grown box.
                float hauteur = Mathf.Min(rt.rect.height, t.GetPreferredValues(t.text, rt.rect.width, 0f).y);

                if (t.enableAutoSizing)
                {
                    t.fontSizeMin = Mathf.Ceil(t.fontSizeMin * k);
                    // The maximum is pushed up so it never falls below the raised minimum.
                    t.fontSizeMax = Mathf.Max(t.fontSizeMax, t.fontSizeMin);
                }
                else
                {
                    t.fontSize = Mathf.Ceil(t.fontSize * k);
                }
                PorterLesLignes(t, hauteur);
            }
        }

        /// <summary>
        /// Agrandit la boite d'un texte leve pour qu'elle tienne ses lignes, en la faisant grandir
        /// a l'oppose de son ancre.
        /// </summary>
        private static void PorterLesLignes(TMP_Text texte, float avant)
        {
            RectTransform rt = texte.rectTransform;
            // Text allowed to overflow already draws outside its box, so the box is left alone.
            if (texte.overflowMode == TextOverflowModes.Overflow) return;

            // Une ancre etiree en hauteur n'est pas touchee.
            if (!Mathf.Approximately(rt.anchorMin.y, rt.anchorMax.y)) return;
            // A point size of zero would divide by zero below.
            if (texte.font == null || texte.font.faceInfo.pointSize <= 0f) return;

            // Le corps du texte donne la hauteur de ligne par le rapport que la police porte avec lui.
            float corps = texte.enableAutoSizing ? texte.fontSizeMin : texte.fontSize;
            // Example: line height 60 in a 50-point face at size 20 gives ceil(24) = 24.
            float ligne = Mathf.Ceil(texte.font.faceInfo.lineHeight / texte.font.faceInfo.pointSize * corps);
            float requis = ligne;

            if (texte.enableWordWrapping)
            {
                // A line limit from 1 to 31 is honoured; any other value sets no limit.
                int lignes = texte.maxVisibleLines > 0 && texte.maxVisibleLines < 32 ? texte.maxVisibleLines : int.MaxValue;
                float mesure = texte.GetPreferredValues(texte.text, rt.rect.width, 0f).y;
                // The height needed lies between one line and the line limit, whatever the wrapped
                // text measures.
                requis = Mathf.Max(ligne, Mathf.Min(Mathf.Ceil(mesure), ligne * lignes));
            }

            float hauteurAvant = rt.sizeDelta.y;
            // Half a pixel of slack avoids growing a box that is already big enough.
            if (hauteurAvant + 0.5f >= requis) return;

            // Le surplus se repartit selon l'ancre et le pivot.
            float surplus = requis - hauteurAvant;
            float a = rt.anchorMin.y;
            // For middle-aligned text, half the empty space around it in the old box. Example: box
            // 40, text 20 gives 10.
            float descenteDuTexte = texte.verticalAlignment == VerticalAlignmentOptions.Middle
                ? Mathf.Max(0f, (hauteurAvant - avant) * 0.5f)
                : 0f;
            // The box grows away from its anchor. Bottom anchor: bottom edge fixed. Top anchor:
            // top edge fixed. Middle: centre fixed. Middle-aligned text is also moved by the gap
            // above.
            float decalage = a < 0.5f ? rt.pivot.y * surplus + descenteDuTexte
                : a > 0.5f ? -(1f - rt.pivot.y) * surplus - descenteDuTexte
                : (rt.pivot.y - 0.5f) * surplus;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, requis);
            rt.anchoredPosition += new Vector2(0f, decalage);
        }

        /// <summary>
        /// Le plancher du pointeur : soixante-six pixels d'ecran sous chacune de ses dimensions,
        /// obtenus par le <c>raycastPadding</c> sans toucher au visuel du bouton.
        /// </summary>
        public static void AssurerLaCible(Selectable bouton)
        {
            if (bouton == null || !EstUneVariante(bouton)) return;

            RectTransform rt = bouton.transform as RectTransform;
            Graphic cible = bouton.GetComponent<Graphic>();
            if (rt == null || cible == null) return;

            float visuel = EchelleVisuelle(rt);
            if (visuel <= 1e-6f) return;

            // The missing screen pixels are split over both sides, then turned into local units.
            // Example: width 40 at scale 0.5 shows as 20, 46 are missing, 23 per side gives 46
            // local.
            float k = Mathf.Max(0f, CibleMinimum - rt.rect.width * visuel) * 0.5f / visuel;
            float h = Mathf.Max(0f, CibleMinimum - rt.rect.height * visuel) * 0.5f / visuel;
            if (k <= 0f && h <= 0f) return;

            // The padding only widens hits on a graphic that takes raycasts.
            cible.raycastTarget = true;

            // Une marge plus large deja posee est gardee.
            Vector4 pad = cible.raycastPadding;
            // Negative padding enlarges the hit area. The x, y, z and w values are left, bottom,
            // right and top.
            cible.raycastPadding = new Vector4(Mathf.Min(pad.x, -k), Mathf.Min(pad.y, -h), Mathf.Min(pad.z, -k), Mathf.Min(pad.w, -h));
        }

        /// <summary>
        /// Le plancher d'un bouton qui a du contenu au-dessus de lui : la hit-box grandit d'abord
        /// vers le bas, jusqu'a <paramref name="plancherLocal"/>, et le reste vers le haut.
        /// </summary>
        public static void AssurerLaCibleAuDessus(Selectable bouton, float plancherLocal)
        {
            if (bouton == null || !EstUneVariante(bouton)) return;

            RectTransform rt = bouton.transform as RectTransform;
            Graphic cible = bouton.GetComponent<Graphic>();
            if (rt == null || cible == null) return;

            float visuel = EchelleVisuelle(rt);
            if (visuel <= 1e-6f) return;

            Rect cadre = rt.rect;
            // Room below the button down to the floor, less one screen pixel in local units. It is
            // never negative.
            float dessous = Mathf.Max(0f, cadre.yMin - plancherLocal - 1f / visuel);
            float gauche = Mathf.Max(0f, CibleMinimum - cadre.width * visuel) * 0.5f / visuel;
            float hauteur = Mathf.Max(0f, CibleMinimum - cadre.height * visuel) / visuel;
            // Downward growth takes at most half the missing height and never more than that room;
            // the rest goes upward.
            float bas = Mathf.Min(hauteur * 0.5f, dessous);
            // Unlike AssurerLaCible, this replaces any padding already set.
            Vector4 pad = new Vector4(-gauche, -bas, -gauche, -(hauteur - bas));

            if (gauche > 0f || hauteur > 0f) cible.raycastTarget = true;
            // Assigned only on change, so a repeated call does not touch the graphic.
            if (cible.raycastPadding != pad) cible.raycastPadding = pad;
        }

        /// <summary>
        /// L'echelle visuelle d'une piece : son echelle verticale rapportee a celle du canvas
        /// racine, ou <c>1</c> faute de piece ou de canvas mesurable.
        /// </summary>
        public static float EchelleVisuelle(Transform piece)
        {
            if (piece == null) return 1f;

            Canvas canvas = piece.GetComponentInParent<Canvas>();
            Transform racine = canvas != null ? canvas.rootCanvas.transform : null;
            float echelleRacine = racine != null ? Mathf.Abs(racine.lossyScale.y) : 1f;
            // The negated test also rejects NaN.
            if (!(echelleRacine > 1e-6f)) return 1f;

            // Only the vertical scale is used. Example: a root at 0.5 and a piece at 0.25 give
            // 0.5.
            return Mathf.Abs(piece.lossyScale.y) / echelleRacine;
        }
    }
}
