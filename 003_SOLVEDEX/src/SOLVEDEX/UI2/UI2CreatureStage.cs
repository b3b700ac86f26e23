using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Vitrine 3D d'une créature : le modèle du catalogue est instancié dans la boîte de
    /// l'interface, sur la couche d'interface, habillé de sa tenue et teinté, posé sur son
    /// estrade et cadré dans la boîte. Une vitrine retenue ne montre plus son modèle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CreatureStage : MonoBehaviour
    {
        public const string PoseTag = "UI2_VITRINE_POSE";
        public const string PoseEchoueeTag = "UI2_VITRINE_POSE_ECHOUEE";

        /// <summary>La couche d'interface intégrée d'Unity, que voient les lumières de vitrine.</summary>
        public const int LayerDInterface = 5;

        // Part de la hauteur de la boîte que prend la créature, par gabarit.
        public const float EchelleVignette = 0.72f;
        public const float EchelleCarte = 0.86f;
        public const float EchelleVedette = 1f;

        public UI2TailleCreature taille = UI2TailleCreature.Vedette;
        /// <summary>Boîte de rendu ; ce transform sinon.</summary>
        public RectTransform ancrage;
        /// <summary>Repli 2D montré tant qu'aucune créature n'est posée.</summary>
        public GameObject silhouette;
        public Image contreJour;

        [Header("Estrade")]
        public Mesh socleMesh;
        public Material socleMateriau;
        /// <summary>Décalage vertical du pied de la créature, en hauteurs de boîte depuis le bas.</summary>
        public float decalageVertical = 0.08f;
        /// <summary>Rayon du socle, en largeurs de boîte.</summary>
        public float socleRayonRelatif = 0.3f;
        public float inclinaisonDegres = 12f;

        [Header("Cadrage")]
        /// <summary>La tête ne dépasse pas le haut de la boîte.</summary>
        public bool plafonnerLeSommet;
        public bool plafondSurLaCompositionFinale;
        public bool plafondSurLeSommetRendu;
        /// <summary>Quand elle est posée, la largeur de la créature tient dans cette borne.</summary>
        public RectTransform borneEnLargeur;
        /// <summary>La cellule (ou carte) hors de laquelle la créature n'est plus montrée.</summary>
        public Transform fenetreDeCarte;

        [Header("Attente des pièces")]
        public bool attenteDesPiecesMontree;
        public RectTransform hoteDeLAttenteDesPieces;
        public Vector2 ancreDeLAttenteDesPieces = new Vector2(0.5f, 0f);
        public Vector2 pivotDeLAttenteDesPieces = new Vector2(0.5f, 0f);

        /// <summary>L'hôte du siège dessine lui-même l'anneau du siège.</summary>
        public bool anneauDeSiegeParLHote;

        /// <summary>Appelé quand les gabarits de créations de la tenue changent d'état.</summary>
        public Action surLesGabarits;

        /// <summary>Levé à chaque pose ou vidage.</summary>
        public event Action PoseChangee;

        private Character modele;
        private string identifiantPose = string.Empty;
        private string identifiantAttendu = string.Empty;
        private UI2Tenue tenuePosee;
        private Color? teinte;
        private string visage;
        private ReglagesDuVisageV30? apercuDuVisage;
        private bool suivreLeVisageDuCompte;
        private bool retenue;
        private bool suspendue;
        private float echelleImposee;
        private float lacetDeRepos;
        private float recul = 1f;
        private Vector2 decalage;
        private RectTransform[] plafonds;
        private readonly Dictionary<string, CosmeticPlacement> apercus = new Dictionary<string, CosmeticPlacement>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CosmeticPlacement> apercusDecoupes = new Dictionary<string, CosmeticPlacement>(StringComparer.OrdinalIgnoreCase);
        private int versionDesGabarits = -1;
        private UI2MenuBase ecranHote;
        private readonly List<string> creationsVoulues = new List<string>();

        public bool AUneCreature => modele != null;
        public Character ModelePose => modele;
        public string IdentifiantPose => modele != null ? identifiantPose : string.Empty;
        /// <summary>La créature demandée, même quand une autre la remplace encore à l'écran.</summary>
        public string IdentifiantAttendu => identifiantAttendu;
        public UI2Tenue TenuePosee => tenuePosee;
        public bool Retenue => retenue;

        public bool SilhouetteMasquee { get; set; }

        /// <summary>Le siège attend sa créature : rien n'est encore posé.</summary>
        public bool SiegeEnAttente => modele == null;

        /// <summary>L'anneau du siège est voulu quand la vitrine le dessine elle-même et qu'une créature est là.</summary>
        public bool AnneauDeSiegeVoulu => !anneauDeSiegeParLHote && modele != null;

        public UI2CreatureRotation Rotation
        {
            get
            {
                RectTransform boite = Boite();
                return boite != null ? boite.GetComponentInChildren<UI2CreatureRotation>(true) : null;
            }
        }

        /// <summary>Vrai tant qu'une création de la tenue posée est encore en téléchargement.</summary>
        public bool CreationsEnChargement
        {
            get
            {
                for (int i = 0; i < creationsVoulues.Count; i++)
                {
                    if (UI2GabaritsDeCreations.EtatDe(creationsVoulues[i]) == UI2GabaritsDeCreations.Etat.EnVol) return true;
                }
                return false;
            }
        }

        public RectTransform Boite() => ancrage != null ? ancrage : transform as RectTransform;

        public static float EchelleRelative(UI2TailleCreature taille)
        {
            switch (taille)
            {
                case UI2TailleCreature.Vignette: return EchelleVignette;
                case UI2TailleCreature.Carte: return EchelleCarte;
                default: return EchelleVedette;
            }
        }

        /// <summary>
        /// Emprise de l'estrade dans le rectangle de l'ancre : le socle (le maillage, sinon un disque
        /// de rayon relatif) vu sous son inclinaison, centré sur le pied de la créature.
        /// </summary>
        public static Rect EmpriseDeLEstrade(Rect ancre, Mesh socle, float echelleRelative,
            float decalageVertical, float socleRayonRelatif, float inclinaisonDegres)
        {
            float rayon = socleRayonRelatif;
            float epaisseur = 0f;
            if (socle != null)
            {
                Vector3 etendue = socle.bounds.extents;
                rayon = Mathf.Max(etendue.x, etendue.z) * socleRayonRelatif * 2f;
                epaisseur = etendue.y * socleRayonRelatif * 2f;
            }
            float largeur = rayon * 2f * echelleRelative * ancre.width;
            float sinus = Mathf.Abs(Mathf.Sin(inclinaisonDegres * Mathf.Deg2Rad));
            float demiHauteur = rayon * sinus * echelleRelative * ancre.width;
            float pied = ancre.yMin + decalageVertical * ancre.height;
            float bas = pied - demiHauteur - epaisseur * echelleRelative * ancre.width;
            return new Rect(ancre.center.x - largeur * 0.5f, bas, largeur, (pied + demiHauteur) - bas);
        }

        /// <summary>Passe tout le sous-arbre sur la couche d'interface.</summary>
        public static void ForcerToutLeSousArbreEnUI(Transform racine)
        {
            if (racine == null) return;
            foreach (Transform t in racine.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerDInterface;
        }

        /// <summary>
        /// Repère de présentation d'une pièce : la rotation propre de son prefab, sur laquelle
        /// l'appelant pose la rotation de vitrine.
        /// </summary>
        public static Quaternion ComposerLeRepereDePresentation(HatType type, Quaternion rotationDuPrefab)
        {
            return rotationDuPrefab;
        }

        public bool Poser(string identifiant, UI2TailleCreature gabarit, HatType chapeau = HatType.None)
        {
            return Poser(identifiant, gabarit, UI2Tenue.DUnChapeau(chapeau));
        }

        public bool Poser(string identifiant, UI2TailleCreature gabarit, UI2Tenue tenue)
        {
            identifiantAttendu = identifiant ?? string.Empty;
            taille = gabarit;
            if (string.IsNullOrEmpty(identifiant))
            {
                Vider();
                return false;
            }
            // La même créature reste en place : seule la tenue change.
            if (modele != null && string.Equals(identifiantPose, identifiant, StringComparison.OrdinalIgnoreCase))
            {
                ChangerDeTenue(tenue);
                return true;
            }
            RectTransform boite = Boite();
            Character prefab = UI2CreatureCatalog.Prefab(identifiant);
            if (boite == null || prefab == null)
            {
                Debug.LogWarning("[BBBUI2] " + PoseEchoueeTag + " creature=" + identifiant
                    + " raison=" + (boite == null ? "sans-boite" : "prefab-absent") + " consequence=silhouette");
                Vider();
                identifiantAttendu = identifiant;
                return false;
            }
            Vider();
            identifiantAttendu = identifiant;
            Character corps = Instantiate(prefab, boite, false);
            corps.name = "Vitrine_" + identifiant;
            corps.InitCharacter(Character.CharacterMode.UI);
            ForcerToutLeSousArbreEnUI(corps.transform);
            modele = corps;
            identifiantPose = identifiant;
            Habiller(tenue);
            PoserLaTeinte();
            Cadrer();
            UI2CreatureRotation rotationDeLaVitrine = Rotation;
            if (rotationDeLaVitrine != null) rotationDeLaVitrine.Reprendre(corps.transform, corps.transform.localRotation, boite);
            AppliquerLaVisibilite();
            Debug.Log("[BBBUI2] " + PoseTag + " creature=" + identifiant + " gabarit=" + gabarit + " tenue=" + tenue);
            PoseChangee?.Invoke();
            return true;
        }

        /// <summary>
        /// Pose la créature d'un siège ; une créature pas encore servie laisse place à sa
        /// créature de base en attendant.
        /// </summary>
        public bool PoserPourUnSiege(string creature, string creatureDeBase, UI2TailleCreature gabarit, UI2Tenue tenue)
        {
            if (Poser(creature, gabarit, tenue)) return true;
            if (string.IsNullOrEmpty(creatureDeBase)
                || string.Equals(creatureDeBase, creature, StringComparison.OrdinalIgnoreCase)) return false;
            bool posee = Poser(creatureDeBase, gabarit, tenue);
            identifiantAttendu = creature ?? string.Empty;
            return posee;
        }

        public void Vider()
        {
            bool avait = modele != null;
            if (modele != null)
            {
                UI2GabaritsDeCreations.Lacher(modele.gameObject);
                GameObject corps = modele.gameObject;
                modele = null;
                UI2CreatureRotation rotation = Rotation;
                if (rotation != null && rotation.modele == corps.transform) rotation.Reprendre(null, Quaternion.identity, Boite());
                if (Application.isPlaying) Destroy(corps); else DestroyImmediate(corps);
            }
            identifiantPose = string.Empty;
            identifiantAttendu = string.Empty;
            tenuePosee = UI2Tenue.Nue;
            apercus.Clear();
            apercusDecoupes.Clear();
            apercuDuVisage = null;
            if (creationsVoulues.Count > 0)
            {
                creationsVoulues.Clear();
                UI2GabaritsDeCreations.Vouloir(this, creationsVoulues);
            }
            AppliquerLaVisibilite();
            if (avait) PoseChangee?.Invoke();
        }

        public void ChangerDeTenue(UI2Tenue tenue)
        {
            if (modele == null) return;
            Habiller(tenue);
            Cadrer();
        }

        private void Habiller(UI2Tenue tenue)
        {
            tenuePosee = tenue;
            apercus.Clear();
            apercusDecoupes.Clear();
            if (modele == null) return;
            modele.equippedHat = tenue.principale;
            modele.SetHat();
            if (tenue.secondaire != HatType.None) modele.AddCosmetic(tenue.secondaire, out Hat _);
            modele.DefinirLesPlacementsLegacy(tenue.principale, tenue.placementPrincipale, tenue.secondaire, tenue.placementSecondaire);
            GameObject racine = modele.gameObject;
            CosmeticAttach attache = CosmeticAttach.AppliquerLaTenuePipeline(racine, racine.GetComponent<CosmeticAnchors>(),
                racine.GetComponent<CreatureAvatar>(), tenue.pipelineChapeau, tenue.pipelineLunettes, tenue.pipelineChaussures);
            if (attache != null) UI2GabaritsDeCreations.DeclarerLesPorteurs(racine, attache);
            creationsVoulues.Clear();
            foreach (string type in new[] { "hat", "glasses", "boots" })
            {
                string creation = tenue.CreationDe(type);
                if (creation.Length > 0) creationsVoulues.Add(creation);
            }
            UI2GabaritsDeCreations.Vouloir(this, creationsVoulues);
            versionDesGabarits = UI2GabaritsDeCreations.Version;
            ForcerToutLeSousArbreEnUI(modele.transform);
        }

        public void AppliquerTeinte(Color? couleur)
        {
            teinte = couleur;
            PoserLaTeinte();
        }

        private void PoserLaTeinte()
        {
            if (modele == null || !teinte.HasValue || modele.colorableBits == null) return;
            foreach (Renderer bout in modele.colorableBits)
            {
                if (bout != null && bout.material != null) bout.material.color = teinte.Value;
            }
        }

        public void PoserLeVisage(string cle)
        {
            suivreLeVisageDuCompte = false;
            visage = cle;
        }

        /// <summary>La vitrine montre le visage équipé du compte, et le suit quand il change.</summary>
        public void SuivreLeVisageDuCompte()
        {
            suivreLeVisageDuCompte = true;
            visage = UI2Visages.DuCompte;
        }

        /// <summary>Aperçu d'un réglage de visage en cours ; null revient au visage posé.</summary>
        public void PoserLApercuDuVisage(ReglagesDuVisageV30? reglages)
        {
            apercuDuVisage = reglages;
        }

        public void Retenir(bool retenir)
        {
            if (retenue == retenir) return;
            retenue = retenir;
            AppliquerLaVisibilite();
        }

        /// <summary>Une surcouche cache la vitrine : le modèle se coupe jusqu'à la reprise.</summary>
        public void SuspendreSousLaCache()
        {
            suspendue = true;
            AppliquerLaVisibilite();
        }

        public void ReprendreApresLaCache()
        {
            suspendue = false;
            AppliquerLaVisibilite();
        }

        private void AppliquerLaVisibilite()
        {
            if (modele != null) modele.gameObject.SetActive(!retenue && !suspendue);
            if (silhouette != null) silhouette.SetActive(modele == null && !SilhouetteMasquee);
        }

        /// <summary>Echelle relative imposée par l'hôte ; 0 rend celle du gabarit.</summary>
        public void ImposerLEchelleRelative(float echelle)
        {
            echelleImposee = Mathf.Max(0f, echelle);
            Cadrer();
        }

        /// <summary>Lacet de la créature au repos, en degrés.</summary>
        public void PoserLeLacetDeRepos(float lacet)
        {
            lacetDeRepos = lacet;
            Cadrer();
        }

        /// <summary>Recul (1 = plan nominal) et décalage dans la boîte, en unités de la boîte.</summary>
        public void PoserLeCadrage(float reculVoulu, Vector2 decalageVoulu)
        {
            recul = reculVoulu;
            decalage = decalageVoulu;
            Cadrer();
        }

        /// <summary>La tête de la créature ne dépasse pas le bas de ces boîtes ; null lève le plafond.</summary>
        public void PlafonnerSous(RectTransform[] boites)
        {
            plafonds = boites;
            Cadrer();
        }

        private float EchelleDuGabarit => echelleImposee > 0f ? echelleImposee : EchelleRelative(taille);

        /// <summary>
        /// Racine nominale (le pied, au plan 1) et hauteur nominale de la créature, dans la boîte.
        /// Faux sans créature ou sans boîte.
        /// </summary>
        public bool TryRacineNominale(out Vector2 racine, out float hauteurNominale)
        {
            racine = Vector2.zero;
            hauteurNominale = 0f;
            RectTransform boite = Boite();
            if (modele == null || boite == null) return false;
            Rect r = boite.rect;
            racine = new Vector2(r.center.x, r.yMin + decalageVertical * r.height);
            hauteurNominale = r.height * EchelleDuGabarit;
            return true;
        }

        private void Cadrer()
        {
            RectTransform boite = Boite();
            if (modele == null || boite == null) return;
            if (!TryRacineNominale(out Vector2 racine, out float hauteur)) return;
            Bounds emprise = EmpriseLocale();
            float hauteurDuModele = Mathf.Max(0.0001f, emprise.size.y);
            float echelle = hauteur * recul / hauteurDuModele;
            if (borneEnLargeur != null && emprise.size.x > 0.0001f)
                echelle = Mathf.Min(echelle, borneEnLargeur.rect.width / emprise.size.x);
            float sommet = boite.rect.yMax;
            if (plafonds != null)
            {
                for (int i = 0; i < plafonds.Length; i++)
                {
                    if (plafonds[i] == null) continue;
                    Vector3[] coins = new Vector3[4];
                    plafonds[i].GetWorldCorners(coins);
                    sommet = Mathf.Min(sommet, boite.InverseTransformPoint(coins[0]).y);
                }
            }
            if (plafonnerLeSommet || plafonds != null)
            {
                float place = sommet - (racine.y + decalage.y);
                if (place > 0f) echelle = Mathf.Min(echelle, place / hauteurDuModele);
            }
            Transform t = modele.transform;
            t.localScale = Vector3.one * echelle;
            Quaternion pose = UI2PoseVitrine.AvecLacet(UI2PoseVitrine.PourRig(), lacetDeRepos)
                * Quaternion.Euler(inclinaisonDegres, 0f, 0f);
            // La rotation de la vitrine tourne le modèle autour de cette pose de repos.
            UI2CreatureRotation rotation = Rotation;
            if (rotation != null && rotation.modele == t)
            {
                rotation.poseDOrigine = pose;
                t.localRotation = UI2PoseVitrine.AvecLacet(pose, rotation.Angle);
            }
            else
            {
                t.localRotation = pose;
            }
            Vector2 pied = racine + decalage;
            t.localPosition = new Vector3(pied.x, pied.y - emprise.min.y * echelle, 0f);
        }

        private Bounds EmpriseLocale()
        {
            var b = new Bounds(Vector3.zero, Vector3.zero);
            bool premier = true;
            foreach (Renderer r in modele.GetComponentsInChildren<Renderer>(true))
            {
                Bounds rb = r.localBounds;
                if (premier) { b = rb; premier = false; } else b.Encapsulate(rb);
            }
            if (premier) b = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
            return b;
        }

        /// <summary>Plan avant de la créature, en coordonnées locales de la boîte ; 0 sans créature.</summary>
        public float PlanAvantDansLaBoite()
        {
            if (modele == null) return 0f;
            Transform t = modele.transform;
            Bounds emprise = EmpriseLocale();
            return t.localPosition.z + (emprise.center.z - emprise.extents.z) * Mathf.Abs(t.localScale.z);
        }

        /// <summary>Bas du socle, en coordonnées de <paramref name="repere"/>.</summary>
        public bool TryBasDuSocle(Transform repere, out float bas)
        {
            bas = 0f;
            RectTransform boite = Boite();
            if (boite == null || repere == null) return false;
            Rect estrade = EmpriseDeLEstrade(boite.rect, socleMesh, EchelleDuGabarit, decalageVertical, socleRayonRelatif, inclinaisonDegres);
            bas = repere.InverseTransformPoint(boite.TransformPoint(new Vector3(estrade.center.x, estrade.yMin, 0f))).y;
            return true;
        }

        /// <summary>Vrai quand le modèle est actif et que la caméra voit sa couche.</summary>
        public bool TraceVisiblePour(Camera camera, string identite)
        {
            if (modele == null || !modele.gameObject.activeInHierarchy) return false;
            if (!string.IsNullOrEmpty(identite) && !string.Equals(identite, identifiantPose, StringComparison.OrdinalIgnoreCase)) return false;
            return camera == null || UI2Build.IsLayerRendered(LayerDInterface, camera.cullingMask);
        }

        public bool PorteUnePieceReglable(string slot)
        {
            if (modele == null) return false;
            HatType piece = tenuePosee.PieceLegacyDuSlot(slot);
            if (piece != HatType.None) return modele.PorteLaPieceLegacy(piece);
            string type = CosmeticPlacementEnvelope.TypeDuSlot(slot);
            return type.Length > 0 && tenuePosee.PiecePipelineDe(type).Length > 0;
        }

        public float FacteurDeCoiffeDuSlot(string slot)
        {
            HatType piece = tenuePosee.PieceLegacyDuSlot(slot);
            return modele != null && piece != HatType.None ? modele.FacteurDeCoiffeLegacy(piece) : 1f;
        }

        public bool TryRenderersDuSlot(string slot, List<Renderer> sortie)
        {
            if (sortie != null) sortie.Clear();
            HatType piece = tenuePosee.PieceLegacyDuSlot(slot);
            return modele != null && piece != HatType.None && sortie != null && modele.CollecterLesRenderersLegacy(piece, sortie);
        }

        public bool TryRectDeZoneDuSlot(string slot, out Rect zone) => TryRectDeZoneDuSlot(slot, false, out zone);

        /// <summary>
        /// Rectangle, dans la boîte, qu'occupe la pièce du slot ; avec <paramref name="reserver"/>, la
        /// zone de la tête est rendue même quand aucune pièce n'y est posée.
        /// </summary>
        public bool TryRectDeZoneDuSlot(string slot, bool reserver, out Rect zone)
        {
            zone = default(Rect);
            RectTransform boite = Boite();
            if (modele == null || boite == null) return false;
            var rendus = new List<Renderer>();
            if (!TryRenderersDuSlot(slot, rendus) || rendus.Count == 0)
            {
                if (!reserver || modele.hatJoint == null) return false;
                Vector3 tete = boite.InverseTransformPoint(modele.hatJoint.position);
                float cote = boite.rect.height * 0.2f * EchelleDuGabarit;
                zone = new Rect(tete.x - cote * 0.5f, tete.y, cote, cote);
                return true;
            }
            bool premier = true;
            foreach (Renderer r in rendus)
            {
                Bounds b = r.bounds;
                Vector3 min = boite.InverseTransformPoint(b.min), max = boite.InverseTransformPoint(b.max);
                Rect rr = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
                zone = premier ? rr : Rect.MinMaxRect(Mathf.Min(zone.xMin, rr.xMin), Mathf.Min(zone.yMin, rr.yMin), Mathf.Max(zone.xMax, rr.xMax), Mathf.Max(zone.yMax, rr.yMax));
                premier = false;
            }
            return true;
        }

        /// <summary>Le placement montré sur le slot : l'aperçu en cours, sinon celui de la tenue.</summary>
        public CosmeticPlacement PlacementPose(string slot)
        {
            if (apercus.TryGetValue(slot, out CosmeticPlacement apercu)) return apercu;
            return tenuePosee.PlacementDuSlot(slot);
        }

        /// <summary>Le placement que la pièce porte réellement, une fois ses bornes appliquées.</summary>
        public CosmeticPlacement PlacementEffectif(string slot)
        {
            HatType piece = tenuePosee.PieceLegacyDuSlot(slot);
            return modele != null && piece != HatType.None ? modele.PlacementLegacyApplique(piece) : PlacementPose(slot);
        }

        public void ApercuDuPlacement(string slot, CosmeticPlacement placement)
        {
            apercus[slot] = placement;
            HatType piece = tenuePosee.PieceLegacyDuSlot(slot);
            if (modele != null && piece != HatType.None) modele.DefinirLePlacementLegacy(piece, placement);
        }

        /// <summary>Aperçu découpé : posé d'un coup ici, la pièce n'a pas de calcul en plusieurs images.</summary>
        public CosmeticAttach.EtatDuPlacementDecoupe ApercuDuPlacementDecoupe(string slot, CosmeticPlacement placement)
        {
            if (modele == null || !PorteUnePieceReglable(slot)) return CosmeticAttach.EtatDuPlacementDecoupe.Impossible;
            apercusDecoupes[slot] = placement;
            ApercuDuPlacement(slot, placement);
            return CosmeticAttach.EtatDuPlacementDecoupe.Pose;
        }

        public void AbandonnerLesApercusDecoupes(string raison)
        {
            if (apercusDecoupes.Count == 0) return;
            foreach (string slot in new List<string>(apercusDecoupes.Keys))
            {
                apercus.Remove(slot);
                HatType piece = tenuePosee.PieceLegacyDuSlot(slot);
                if (modele != null && piece != HatType.None) modele.DefinirLePlacementLegacy(piece, tenuePosee.PlacementDuSlot(slot));
            }
            apercusDecoupes.Clear();
            Debug.Log("[BBBUI2] " + PoseTag + " apercus-decoupes=abandonnes raison=" + raison);
        }

        /// <summary>À la fermeture de son écran, la vitrine rend les créations qu'elle demandait.</summary>
        public void RendreLesCreationsALaFermetureDe(UI2MenuBase ecran)
        {
            if (ecran == null || EcranHote() != ecran) return;
            creationsVoulues.Clear();
            UI2GabaritsDeCreations.Vouloir(this, creationsVoulues);
            if (modele != null) UI2GabaritsDeCreations.Lacher(modele.gameObject);
        }

        private UI2MenuBase EcranHote()
        {
            if (ecranHote == null) ecranHote = GetComponentInParent<UI2MenuBase>(true);
            return ecranHote;
        }

        private void LateUpdate()
        {
            if (suivreLeVisageDuCompte) visage = UI2Visages.DuCompte;
            if (modele == null) return;
            if (versionDesGabarits != UI2GabaritsDeCreations.Version)
            {
                versionDesGabarits = UI2GabaritsDeCreations.Version;
                if (surLesGabarits != null) surLesGabarits();
            }
            if (fenetreDeCarte != null && !retenue && !suspendue)
                modele.gameObject.SetActive(fenetreDeCarte.gameObject.activeInHierarchy);
        }

        private void OnDestroy()
        {
            if (creationsVoulues.Count > 0)
            {
                creationsVoulues.Clear();
                UI2GabaritsDeCreations.Vouloir(this, creationsVoulues);
            }
        }
    }
}
