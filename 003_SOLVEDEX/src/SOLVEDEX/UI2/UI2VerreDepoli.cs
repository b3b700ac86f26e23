using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Composant du rig de la caméra qui pilote la lentille dépolie. Il n'a pas de Canvas. Chaque frame, il
    /// déclare la caméra, pose les réglages, la mire, le panneau et le rectangle écran. Quand il s'éteint ou que
    /// la lentille est inactive, il retire la caméra et libère la mire.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2VerreDepoli : MonoBehaviour
    {
        /// <summary>Taille minimale, en pixels, de la mire dans chaque direction.</summary>
        public const int TailleMinimale = 8;

        private Camera cam;
        private bool declaree;
        /// <summary>La mire taillée pour la fenêtre de la caméra.</summary>
        private Texture2D mire;
        private string mireNom = string.Empty;
        private bool mireJournalisee;
        private int mireLargeur;
        private int mireHauteur;
        /// <summary>
        /// Les réglages ne sont journalisés qu'une fois par étiquette de matrice et par provenance.
        /// </summary>
        private bool reglagesJournalises;
        private string etiquetteJournalisee;
        private string provenanceJournalisee;
        private bool cadenceGeleeSignalee;

        /// <summary>True si ce rig a déclaré sa caméra à la lentille.</summary>
        public bool EstAttache => declaree;

        /// <summary>
        /// Rig de la visionneuse : pose ses propres inserts, sans la mire, le panneau ni la couche modale partagés
        /// du menu principal.
        /// </summary>
        public bool EstTardive { get; set; }

        private void Awake()
        {
            TryGetComponent(out cam);
        }

        private void OnEnable() => cadenceGeleeSignalee = false;

        private void OnDisable()
        {
            Retirer();
            Liberer();
        }

        private void OnDestroy()
        {
            Retirer();
            Liberer();
        }

        private void LateUpdate()
        {
            if (cam == null) TryGetComponent(out cam);
            if (cam == null || !UI2Verre.EstActif)
            {
                // pas de caméra ou lentille inactive : on retire ce qui avait été posé.
                if (declaree) { Retirer(); Liberer(); }
                return;
            }

            // The settings are posed before the unfinished-asset check, so that check sees this
            // frame's asset. When it fires, the camera is withdrawn and the test pattern freed, so
            // nothing from this rig stays on the shaders.
            Vector4 poses = UI2Verre.PoserLesReglages(UI2Metrics.Current);
            if (UI2Verre.AssetNonFiniDetecte != null)
            {
                Retirer(); Liberer(); return;  // l'asset n'est pas fini : rien n'est posé
            }
            if (!EstTardive)
                MettreLaMireAJour(Mathf.Max(TailleMinimale, cam.pixelWidth), Mathf.Max(TailleMinimale, cam.pixelHeight));
            // This warning fires at most once per enable, because OnEnable clears
            // cadenceGeleeSignalee.
            if (!cadenceGeleeSignalee && UI2Metrics.Current.verreCadence == 1)
            {
                cadenceGeleeSignalee = true;
                Debug.LogWarning("[BBBUI2] UI2_VERRE_REGLAGES detail=cadence-gele-non-portee-en-rendergraph consequence=cadence-continue");
            }

            // The camera is declared once per attachment. Retirer clears declaree, so after a
            // withdrawal the next active frame declares it again.
            if (!declaree)
            {
                UI2Verre.DeclarerLaCamera(cam);
                declaree = true;
            }

            // The late rig never touches the panel flag, so it cannot override the main menu's
            // decision.
            if (!EstTardive) UI2VerrePanneau.Accorder(UI2VerrePanneau.PermisMaintenant());

            // Le rect et les inserts au même rythme que les réglages.
            UI2VerreRectEcran.Publier(cam);
            UI2VitreInset.Accorder(true);
            UI2CadreOuvert.Accorder(true);
            // The shared modal layer is granted only by the main rig, for the same reason.
            if (!EstTardive) UI2CoucheModale.Accorder(true);
            Journaliser(poses);
        }

        private void Journaliser(Vector4 poses)
        {
            // Les réglages ne sont journalisés qu'une fois la provenance effective connue, puis à chaque
            // changement de matrice ou de provenance.
            string etiquette = UI2Verre.EtiquetteDeMatrice ?? string.Empty;
            string provenance = UI2VerreRendererFeature.ProvenanceEffective;
            // While the effective provenance is still empty, the settings are not logged, but the
            // test pattern line can still be written.
            if (provenance.Length == 0)
            {
                JournaliserLaMire();
                return;
            }
            // When a line has already been written for this matrix label and provenance, it is not
            // repeated. Only a change in either one produces a new settings line.
            if (reglagesJournalises && etiquette == etiquetteJournalisee && provenance == provenanceJournalisee)
            {
                JournaliserLaMire();
                return;
            }
            reglagesJournalises = true;
            etiquetteJournalisee = etiquette;
            provenanceJournalisee = provenance;
            // The label is marked published before the log line is built, and this happens only on
            // frames that actually write a line.
            UI2Verre.MarquerReglagesPublies(etiquette);
            Debug.Log("[BBBUI2] UI2_VERRE_REGLAGES"
                + " opacite=" + poses.x.ToString("F3")
                + " gain=" + poses.y.ToString("F3")
                + " sat=" + poses.z.ToString("F3")
                + " detailCorps=" + UI2Verre.DernierDetailCorpsPose.ToString("F3")
                + " couverture=" + poses.w.ToString("F3")
                + " lumiere=" + UI2Verre.DerniereLumierePosee.ToString("F3")
                + " rayonPx=" + UI2Verre.DernierRayonPose.ToString("F2")
                + " lentillePx=" + UI2Verre.DerniereLentillePosee.x.ToString("F2")
                + " cretePx=" + UI2Verre.DerniereLentillePosee.y.ToString("F2")
                + " refractionPx=" + UI2Verre.DerniereLentillePosee.z.ToString("F2")
                + " refractionPlafond=" + UI2Verre.DernierPlafondRefraction.ToString("F2")
                + " detailNet=" + UI2Verre.DerniereLentillePosee.w.ToString("F2")
                + " matrice=" + (etiquette.Length == 0 ? "aucune" : etiquette)
                + " expoK=" + UI2Verre.DernierProfilV8.x.ToString("F2")
                + " grossissement=" + UI2Verre.DernierProfilV8.y.ToString("F3")
                + " grossissementMaxPx=" + UI2Verre.DernierProfilV8.z.ToString("F1")
                + " flouCorps=" + UI2Verre.DernierProfilV8.w.ToString("F2")
                + " aberration=" + UI2Verre.DernierBordV8.x.ToString("F3")
                + " highlightDiag=" + UI2Verre.DernierBordV8.y.ToString("F3")
                + " highlightExpo=" + UI2Verre.DernierBordV8.z.ToString("F2")
                + " relevement=" + UI2Verre.DernierBordV8.w.ToString("F3")
                + " precision=" + UI2Verre.DernierePrecisionPosee.ToString("F3")
                + " habit=" + UI2Verre.DernierHabitPose.ToString("F3")
                + " formatPyramide=" + UI2VerreRendererFeature.FormatPyramideObtenu.ToString()
                + " formatSource=" + UI2VerreRendererFeature.FormatSourceObtenu.ToString()
                + " tailleSource=" + UI2VerreRendererFeature.TailleSourceObtenue.x.ToString() + "x"
                    + UI2VerreRendererFeature.TailleSourceObtenue.y.ToString()
                + " dither=" + UI2Verre.DernierDitherPose.ToString("F3")
                + " injection=" + UI2Verre.DernierPointDeCapture.ToString()
                + " passes=" + UI2VerreRendererFeature.IndicesResolus.x.ToString()
                    + "/" + UI2VerreRendererFeature.IndicesResolus.y.ToString()
                    + "/" + UI2VerreRendererFeature.IndicesResolus.z.ToString()
                + " tardive=" + (EstTardive ? 1 : 0).ToString());
            JournaliserLaMire();
        }

        /// <summary>Journalise la mire une fois, sauf dans le rig tardif.</summary>
        private void JournaliserLaMire()
        {
            // The pattern is logged once per pattern change. MettreLaMireAJour and Liberer clear
            // mireJournalisee to allow a new line.
            if (mireJournalisee || EstTardive) return;
            mireJournalisee = true;
            string mireDemandee = UI2Verre.MireDemandee();
            // The flag is already set here, so a frame with no pattern requested and none posed
            // stays silent until the next change.
            if (mireDemandee.Length == 0 && mire == null) return;  // aucune mire, aucune ligne
            Debug.Log("[BBBUI2] UI2_VERRE_MIRE demandee=" + (mireDemandee.Length == 0 ? "aucune" : mireDemandee)
                + " posee=" + (mire == null ? "aucune" : mire.name)
                + " taille=" + (mire == null ? "0x0" : mire.width + "x" + mire.height)
                + " periode=" + 32);
        }

        /// <summary>
        /// Refait la mire quand son nom demandé ou la taille de la fenêtre change, puis la pose.
        /// </summary>
        private void MettreLaMireAJour(int largeur, int hauteur)
        {
            string mireDemandee = UI2Verre.MireDemandee();
            // A non-empty request also needs a live texture of the exact size. If the texture is
            // lost or resized, it is rebuilt even when the name and window are unchanged.
            bool mireComplete = mire != null && mire.width == largeur && mire.height == hauteur;
            if (mireDemandee == mireNom && (mireDemandee.Length == 0 || mireComplete)
                && largeur == mireLargeur && hauteur == mireHauteur)
                return;                                   // rien n'a changé
            mireLargeur = largeur;
            mireHauteur = hauteur;
            // The old texture is destroyed before a new one is made, so at most one pattern
            // texture per rig exists.
            if (mire != null) { DestroyImmediate(mire); mire = null; }

            mireNom = mireDemandee;
            if (mireDemandee.Length > 0) mire = UI2Verre.FabriquerLaMire(mireDemandee, largeur, hauteur);
            // This is posed even when null, so an emptied request also clears the pattern from the
            // shaders.
            UI2Verre.PoserLaMire(mire);
            mireJournalisee = false;
        }

        private void Retirer()
        {
            // Only a camera this rig declared is withdrawn.
            if (declaree && cam != null) UI2Verre.RetirerLaCamera(cam);
            declaree = false;
            // le rig de la visionneuse n'éteint pas la lentille partagée du menu principal.
            if (!EstTardive) UI2Verre.Eteindre();
        }

        /// <summary>
        /// Détruit la mire, la retire des shaders hors rig tardif et remet à zéro l'état journalisé.
        /// </summary>
        private void Liberer()
        {
            if (mire != null) { DestroyImmediate(mire); mire = null; }
            if (!EstTardive) UI2Verre.PoserLaMire(null);
            // Zero sizes and an empty name make the next active frame rebuild and repose the
            // pattern.
            mireNom = string.Empty; mireLargeur = 0; mireHauteur = 0;
            mireJournalisee = false;
            // Clearing this forces a fresh settings line after the next enable or reactivation.
            reglagesJournalises = false;
            etiquetteJournalisee = null;
        }
    }
}
