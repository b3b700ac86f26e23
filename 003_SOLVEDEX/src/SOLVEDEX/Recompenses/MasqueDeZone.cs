/*
 * Keeps up to seven numbered masks that copy an explosion zone's mesh and draw it with one writer
 * material per number, and gives piece materials marked twins whose comparison property is set to
 * Equal against the same number. A caller reserves a number with Reserver, dresses clone renderers
 * with Habiller, then places a mask with Poser. Each mask follows its zone from LateUpdate or
 * SuivreTous, freezes once the zone stops, and goes back to a pool with its number freed when its
 * time ends or its scenery goes away. All bookkeeping is static and shared, and OublierPourOutils
 * resets most of it. Time comes from the game clock unless a tool freezes it.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;


namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// Instances live on hidden objects made by Creer and are reused through the free stack instead
    /// of being destroyed after each use.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MasqueDeZone : MonoBehaviour
    {
        public const int BitsDesMarques = 28;
        /// <summary>
        /// A number is written shifted left by this many bits, so number 3 becomes 12 in the
        /// reference property.
        /// </summary>
        public const int DecalageDesMarques = 2;
        /// <summary>
        /// Valid numbers run from 1 to this value, and 0 means no mask, so arrays indexed by number
        /// get one extra slot and leave index 0 unused.
        /// </summary>
        public const int Marques = 7;
        /// <summary>
        /// Render queue of every writer material; a maskable material must sit strictly above it so
        /// it draws after the mask.
        /// </summary>
        public const int FileDuMasque = 2501;

        public const string ProprieteDeComparaison = "_MasqueDeZone";
        public const string ProprieteDeMarque = "_MasqueDeZoneRef";
        public const string NomDuShader = "Hidden/SOLVEDEX/Vfx/MasqueDeZone";
        public const string RessourceDuShader = "VfxDeBase/SOLVEDEX_Vfx_MasqueDeZone";

        /// <summary>
        /// True while a number is reserved or held by a live mask.
        /// </summary>
        private static readonly bool[] s_prises = new bool[Marques + 1];
        private static readonly List<MasqueDeZone> s_actifs = new List<MasqueDeZone>(Marques);
        private static readonly Stack<MasqueDeZone> s_libres = new Stack<MasqueDeZone>(Marques);
        /// <summary>
        /// Twin materials keyed by source instance ID and number; see Jumeau for how the key is
        /// built.
        /// </summary>
        private static readonly Dictionary<long, PaireDeJumeaux> s_jumeaux = new Dictionary<long, PaireDeJumeaux>();
        private static readonly List<long> s_jumeauxMorts = new List<long>(Marques + 1);
        /// <summary>
        /// Maskability per piece instance ID, filled by EstMasquable and cleared only by
        /// OublierPourOutils, so later material changes on a piece are not seen.
        /// </summary>
        private static readonly Dictionary<int, bool> s_masquables = new Dictionary<int, bool>();
        private static readonly Material[] s_ecrivains = new Material[Marques + 1];
        private static readonly List<Material> s_tampon = new List<Material>(4);
        /// <summary>
        /// Shared by EstMasquable and Habiller, so neither may call the other while the buffer is
        /// in use.
        /// </summary>
        private static readonly List<Material> s_tamponModele = new List<Material>(4);
        private static Shader s_shader;
        /// <summary>
        /// Set after the first lookup so a missing or unsupported shader is not searched for again.
        /// </summary>
        private static bool s_shaderCherche;
        private static GameObject s_racine;
        private static int s_calqueDeTri;
        private static bool s_calqueTrouve;
        /// <summary>
        /// Null means real game time.
        /// </summary>
        private static float? s_horlogeSimulee;

        /// <summary>
        /// Reused buffers so Copier does not allocate new lists on every frame it copies the zone
        /// mesh.
        /// </summary>
        private readonly List<Vector3> sommets = new List<Vector3>(128);
        private readonly List<int> triangles = new List<int>(384);

        private Explosion zone;
        private Vector3 positionDeLaZone;
        private float dureeDeLaZone;
        /// <summary>
        /// The mask starts at debut and is released at fin.
        /// </summary>
        private float debut;
        private float fin;
        /// <summary>
        /// Once true, the mesh stops being copied but the mask stays drawn until fin.
        /// </summary>
        private bool fige;
        private bool nonScale;
        private GameObject decor;
        private int marque;
        private Mesh maillage;
        private MeshRenderer rendu;


        public int Marque { get { return marque; } }

        public bool Fige { get { return fige; } }

        public Mesh Maillage { get { return maillage; } }

        public MeshRenderer Rendu { get { return rendu; } }

        public static int Actifs { get { return s_actifs.Count; } }

        public static MasqueDeZone Actif(int i)
        {
            // Out-of-range indices give null instead of throwing.
            return i < 0 || i >= s_actifs.Count ? null : s_actifs[i];
        }


        /// <summary>Le shader du masque est-il disponible ?</summary>
        public static bool Disponible { get { return ShaderDuMasque() != null; } }


        /// <summary>
        /// Gèle l'horloge du masque pour les outils de vérification ; null rend le temps du jeu.
        /// </summary>
        public static void SimulerLHorlogePourOutils(float? maintenant)
        {
            s_horlogeSimulee = maintenant;
        }


        private static float Maintenant(bool sansEchelle)
        {
            // A simulated time replaces both the scaled and the unscaled clock.
            if (s_horlogeSimulee.HasValue)
            {
                return s_horlogeSimulee.Value;
            }

            return sansEchelle ? Time.unscaledTime : Time.time;
        }


        /// <summary>
        /// La pièce peut-elle recevoir le masque ? Tous ses rendus, hors clair du sol de
        /// départ, doivent porter des matériaux masquables. Le résultat est gardé par pièce.
        /// </summary>
        public static bool EstMasquable(GameObject piece)
        {
            if (piece == null)
            {
                return false;
            }

            bool estMasquable;
            // Results are cached by instance ID, so a second call for the same piece skips the
            // renderer walk.
            int cle = piece.GetInstanceID();
            if (s_masquables.TryGetValue(cle, out estMasquable))
            {
                return estMasquable;
            }

            estMasquable = true;
            Renderer[] rendus = piece.GetComponentsInChildren<Renderer>(true);
            // The walk stops at the first renderer that fails.
            for (int i = 0; i < rendus.Length && estMasquable; i++)
            {
                // Renderers in the starting floor light keep their own materials, so they do not
                // count.
                if (KitDEvenements.EstDansLEclairDeDepart(rendus[i].transform, piece.transform))
                {
                    continue;
                }

                ParticleSystemRenderer particules = rendus[i] as ParticleSystemRenderer;
                if (particules == null)
                {
                    rendus[i].GetSharedMaterials(s_tamponModele);
                    // A plain renderer with no materials counts as not maskable, and every one of
                    // its materials must pass.
                    estMasquable = s_tamponModele.Count > 0;
                    for (int m = 0; m < s_tamponModele.Count && estMasquable; m++)
                    {
                        estMasquable = MateriauMasquable(s_tamponModele[m]);
                    }
                    continue;
                }

                ParticleSystem particulesEnCause = particules.GetComponent<ParticleSystem>();
                // With render mode None the main material is not drawn, so it is not checked.
                if (particules.renderMode != ParticleSystemRenderMode.None)
                {
                    estMasquable = MateriauMasquable(particules.sharedMaterial);
                }

                if (estMasquable && particulesEnCause != null && particulesEnCause.trails.enabled)
                {
                    estMasquable = MateriauMasquable(particules.trailMaterial);
                }
            }

            // Cleared so the buffer holds no material references between calls.
            s_tamponModele.Clear();
            s_masquables[cle] = estMasquable;
            return estMasquable;
        }


        /// <summary>
        /// Le matériau porte les deux propriétés du masque et passe après l'écriture du masque.
        /// </summary>
        public static bool MateriauMasquable(Material m)
        {
            // For example, queue 3000 passes and queue 2501, the writer's own queue, fails.
            return m != null
                && m.HasProperty(ProprieteDeComparaison)
                && m.HasProperty(ProprieteDeMarque)
                && m.renderQueue > FileDuMasque;
        }


        /// <summary>
        /// Habille les rendus d'un clone, chacun avec les jumeaux marqués des matériaux
        /// du rendu correspondant du prefab.
        /// </summary>
        public static void Habiller(GameObject instance, GameObject prefab, int marque)
        {
            if (instance == null || prefab == null)
            {
                return;
            }

            Renderer[] aHabiller = instance.GetComponentsInChildren<Renderer>(true);
            Renderer[] modeles = prefab.GetComponentsInChildren<Renderer>(true);
            // Renderers are paired by index, so the instance and prefab must list them in the same
            // hierarchy order; extra renderers on either side are left untouched.
            int nombre = Mathf.Min(aHabiller.Length, modeles.Length);
            // Le clair du sol de départ garde ses matériaux d'origine.
            CachesDesPieces.Marques caches = CachesDesPieces.MarquesDe(prefab);
            // The cached starting-light flags are used only when their count matches the prefab's
            // renderers; otherwise each renderer is checked on the fly.
            bool[] eclairDeDepart = caches != null
                && caches.eclairDeDepartDesRendus.Length == modeles.Length
                ? caches.eclairDeDepartDesRendus
                : null;
            for (int i = 0; i < nombre; i++)
            {
                // Number 0 makes Jumeau return the original material unchanged.
                int marqueDuRendu = eclairDeDepart != null
                    ? (eclairDeDepart[i] ? 0 : marque)
                    : (KitDEvenements.EstDansLEclairDeDepart(
                        modeles[i].transform, prefab.transform) ? 0 : marque);

                modeles[i].GetSharedMaterials(s_tamponModele);
                s_tampon.Clear();
                for (int m = 0; m < s_tamponModele.Count; m++)
                {
                    s_tampon.Add(Jumeau(s_tamponModele[m], marqueDuRendu));
                }

                aHabiller[i].SetSharedMaterials(s_tampon);

                ParticleSystemRenderer suiveur = aHabiller[i] as ParticleSystemRenderer;
                ParticleSystemRenderer traceur = modeles[i] as ParticleSystemRenderer;
                if (suiveur != null && traceur != null)
                {
                    // Trail materials are twinned separately because they are not among the shared
                    // materials.
                    suiveur.trailMaterial = Jumeau(traceur.trailMaterial, marqueDuRendu);
                }
            }

            s_tampon.Clear();
            s_tamponModele.Clear();
        }


        public static Material Jumeau(Material source, int marque)
        {
            // An invalid number or null source gives back the source itself.
            if (source == null || marque <= 0 || marque > Marques)
            {
                return source;
            }

            // With instance ID 100 and number 3 the key is 100 × 8 + 3 = 803; since numbers stay
            // below 8, each ID and number pair gets its own key.
            long cle = (long)source.GetInstanceID() * (Marques + 1) + marque;
            PaireDeJumeaux paire;
            if (s_jumeaux.TryGetValue(cle, out paire))
            {
                // A cached twin is reused only for the same source object with a living twin;
                // otherwise the stale twin is destroyed and rebuilt.
                if (ReferenceEquals(paire.source, source) && paire.jumeau != null)
                {
                    return paire.jumeau;
                }

                Detruire(paire.jumeau);
                s_jumeaux.Remove(cle);
            }

            // Entries whose source or twin has been destroyed are dropped before a new one is
            // added.
            OublierLesJumeauxSansSource();

            Material copie = new Material(source);
            copie.name = source.name + " [masque " + marque + "]";
            copie.hideFlags = HideFlags.DontSave;
            copie.SetFloat(ProprieteDeComparaison, (float)CompareFunction.Equal);
            // Number 5 gives a reference of 20.
            copie.SetFloat(ProprieteDeMarque, (float)(marque << DecalageDesMarques));

            s_jumeaux[cle] = new PaireDeJumeaux { source = source, jumeau = copie };
            return copie;
        }


        public static int JumeauxGardes { get { return s_jumeaux.Count; } }


        private static void OublierLesJumeauxSansSource()
        {
            s_jumeauxMorts.Clear();
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<long, PaireDeJumeaux> kv in s_jumeaux)
            {
                if (kv.Value.source == null || kv.Value.jumeau == null)
                {
                    s_jumeauxMorts.Add(kv.Key);
                }
            }

            for (int i = 0; i < s_jumeauxMorts.Count; i++)
            {
                Detruire(s_jumeaux[s_jumeauxMorts[i]].jumeau);
                s_jumeaux.Remove(s_jumeauxMorts[i]);
            }
            s_jumeauxMorts.Clear();
        }


        private static void OublierLesJumeaux()
        {
            foreach (KeyValuePair<long, PaireDeJumeaux> kv in s_jumeaux)
            {
                Detruire(kv.Value.jumeau);
            }
            s_jumeaux.Clear();
            s_jumeauxMorts.Clear();
        }


        private static void Detruire(UnityEngine.Object objet)
        {
            if (objet == null)
            {
                return;
            }

            // Destroy is deferred and works only in play mode; in edit mode the object must go
            // immediately.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(objet);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(objet);
            }
        }


        public static int Reserver()
        {
            // Gives the lowest free number, or 0 when all seven are taken, so callers must check
            // for 0.
            for (int m = 1; m <= Marques; m++)
            {
                if (!s_prises[m])
                {
                    s_prises[m] = true;
                    return m;
                }
            }
            return 0;
        }


        public static void Rendre(int marque)
        {
            // Numbers out of range are ignored.
            if (marque > 0 && marque <= Marques)
            {
                s_prises[marque] = false;
            }
        }


        public static bool EstPrise(int marque)
        {
            return marque > 0 && marque <= Marques && s_prises[marque];
        }


        public static MasqueDeZone Poser(int marque, Explosion zone, GameObject decor,
            float duree, bool sansEchelle)
        {
            // On bad input the number is given back, so a reservation does not stay taken without
            // a mask.
            if (marque <= 0 || marque > Marques || zone == null || decor == null)
            {
                Rendre(marque);
                return null;
            }

            MasqueDeZone masque = null;
            // Pooled masks whose object was destroyed compare equal to null and are skipped.
            while (s_libres.Count > 0 && masque == null)
            {
                masque = s_libres.Pop();
            }

            if (masque == null)
            {
                masque = Creer();
            }

            masque.marque = marque;
            masque.zone = zone;
            masque.decor = decor;
            masque.nonScale = sansEchelle;
            masque.debut = Maintenant(sansEchelle);
            // A duration of 0 still lives 0.05 seconds; a duration of 2 started at time 10 ends at
            // 12.
            masque.fin = masque.debut + Mathf.Max(0.05f, duree);
            masque.dureeDeLaZone = Mathf.Max(0f, zone.explosionDuration);
            // Kept to notice when the zone moves, which freezes the mask.
            masque.positionDeLaZone = zone.transform.position;
            masque.fige = false;

            Transform t = masque.transform;
            t.SetPositionAndRotation(zone.transform.position, zone.transform.rotation);
            t.localScale = zone.transform.lossyScale;
            masque.gameObject.layer = zone.gameObject.layer;
            masque.rendu.sharedMaterial = Ecrivain(marque);
            // Clearing first means a zone without a mesh leaves the mask empty rather than showing
            // the previous user's shape.
            masque.maillage.Clear();
            masque.Copier();
            masque.gameObject.SetActive(true);

            s_actifs.Add(masque);
            return masque;
        }


        /// <summary>
        /// Suit la zone tant qu'elle est active, immobile et dans sa durée ; sinon le masque
        /// se fige. Il est libéré quand le décor disparaît ou que son temps est écoulé.
        /// </summary>
        public void Suivre(float maintenant)
        {
            // Release checks come first, so a frozen mask is still freed when its time ends or its
            // scenery goes.
            if (decor == null || !decor.activeInHierarchy || maintenant >= fin)
            {
                Liberer();
                return;
            }

            if (fige)
            {
                return;
            }

            // The position test uses Unity's Vector3 equality, which allows a tiny tolerance.
            if (zone == null || !zone.isActiveAndEnabled
                || zone.transform.position != positionDeLaZone
                || maintenant - debut >= dureeDeLaZone)
            {
                fige = true;
                return;
            }

            Copier();
        }


        public static void SuivreTous()
        {
            // Walked backwards because Suivre can remove the current mask from the list through
            // Liberer.
            for (int i = s_actifs.Count - 1; i >= 0; i--)
            {
                MasqueDeZone masque = s_actifs[i];
                if (masque == null)
                {
                    s_actifs.RemoveAt(i);
                    continue;
                }

                // Each mask reads the clock it was placed with.
                masque.Suivre(Maintenant(masque.nonScale));
            }
        }


        public static void OublierPourOutils()
        {
            // Destroying the root also destroys every pooled mask under it; writer materials and
            // the shader lookup are kept.
            if (s_racine != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(s_racine);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(s_racine);
                }
            }

            s_racine = null;
            s_actifs.Clear();
            s_libres.Clear();
            for (int m = 0; m < s_prises.Length; m++)
            {
                s_prises[m] = false;
            }
            s_masquables.Clear();
            OublierLesJumeaux();
            s_horlogeSimulee = null;
        }


        private void LateUpdate()
        {
            // Runs after Update, so zone moves made this frame are seen before the copy.
            Suivre(Maintenant(nonScale));
        }


        private void OnDestroy()
        {
            // Only a mask still in the active list frees its number; a pooled mask already did so
            // in Liberer.
            if (s_actifs.Remove(this) && marque > 0)
            {
                s_prises[marque] = false;
            }
        }


        private void Copier()
        {
            // Without a zone mesh the mask keeps whatever mesh it had.
            Mesh source = zone != null && zone.meshFilter != null ? zone.meshFilter.sharedMesh : null;
            if (source == null)
            {
                return;
            }

            source.GetVertices(sommets);
            // Only the first submesh is copied.
            source.GetTriangles(triangles, 0);
            maillage.Clear();
            maillage.SetVertices(sommets);
            // Bounds are not computed here because they are set from the source right after.
            maillage.SetTriangles(triangles, 0, false);
            // On garde le volume de la zone : c'est lui qui décide si la caméra la voit,
            // et un volume trop petit laisserait le masque disparaître devant nous.
            maillage.bounds = source.bounds;
        }


        private void Liberer()
        {
            if (marque > 0)
            {
                // The number must be freed here, since marque is reset just below.
                s_prises[marque] = false;
            }
            marque = 0;
            zone = null;
            decor = null;
            s_actifs.Remove(this);
            gameObject.SetActive(false);
            // Pushed for reuse by Poser rather than destroyed.
            s_libres.Push(this);
        }


        private static MasqueDeZone Creer()
        {
            // Objects are also hidden from the hierarchy outside play mode.
            HideFlags flags = Application.isPlaying ? HideFlags.DontSave : HideFlags.HideAndDontSave;

            if (s_racine == null)
            {
                s_racine = new GameObject("MasquesDeZone");
                s_racine.hideFlags = flags;
                if (Application.isPlaying)
                {
                    // Keeps the pool alive across scene loads.
                    UnityEngine.Object.DontDestroyOnLoad(s_racine);
                }
            }

            GameObject vie = new GameObject("MasqueDeZone");
            vie.hideFlags = flags;
            // Kept inactive so LateUpdate cannot run before Poser fills in the fields.
            vie.SetActive(false);
            vie.transform.SetParent(s_racine.transform, false);

            MeshFilter filtre = vie.AddComponent<MeshFilter>();
            MeshRenderer rendu = vie.AddComponent<MeshRenderer>();
            MasqueDeZone masque = vie.AddComponent<MasqueDeZone>();

            masque.maillage = new Mesh();
            masque.maillage.name = "MasqueDeZone";
            masque.maillage.hideFlags = HideFlags.DontSave;
            masque.maillage.MarkDynamic();
            filtre.sharedMesh = masque.maillage;

            rendu.shadowCastingMode = ShadowCastingMode.Off;
            rendu.receiveShadows = false;
            rendu.lightProbeUsage = LightProbeUsage.Off;
            rendu.reflectionProbeUsage = ReflectionProbeUsage.Off;
            rendu.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            rendu.allowOcclusionWhenDynamic = false;
            rendu.sortingLayerID = CalqueDeTriLePlusBas();
            // The smallest value a 16-bit sorting order holds, which puts the mask before anything
            // else on the lowest sorting layer.
            rendu.sortingOrder = -32768;

            masque.rendu = rendu;
            return masque;
        }


        public static Material Ecrivain(int marque)
        {
            if (marque <= 0 || marque > Marques)
            {
                return null;
            }

            // One writer per number, built on first request and reused afterwards.
            Material m = s_ecrivains[marque];
            if (m != null)
            {
                return m;
            }

            Shader shader = ShaderDuMasque();
            if (shader == null)
            {
                // Null when the shader is missing or unsupported.
                return null;
            }

            m = new Material(shader);
            m.name = "MasqueDeZone " + marque;
            m.hideFlags = HideFlags.DontSave;
            // Kept at the threshold that MateriauMasquable compares against.
            m.renderQueue = FileDuMasque;
            m.SetFloat(ProprieteDeMarque, (float)(marque << DecalageDesMarques));

            s_ecrivains[marque] = m;
            return m;
        }


        private static Shader ShaderDuMasque()
        {
            if (s_shader == null && !s_shaderCherche)
            {
                s_shaderCherche = true;

                // The resource path is tried first and the shader name is the fallback.
                Shader depuisLaRessource = Resources.Load<Shader>(RessourceDuShader);
                if (depuisLaRessource == null)
                {
                    depuisLaRessource = Shader.Find(NomDuShader);
                }

                // A shader the platform cannot run is treated as absent.
                s_shader = depuisLaRessource != null && depuisLaRessource.isSupported
                    ? depuisLaRessource
                    : null;
            }

            return s_shader;
        }


        /// <summary>
        /// La couche de tri existante dont la valeur d'ordre est la plus basse.
        /// </summary>
        public static int CalqueDeTriLePlusBas()
        {
            if (!s_calqueTrouve)
            {
                // Computed once, so sorting layers added later are not seen.
                s_calqueTrouve = true;

                SortingLayer[] couches = SortingLayer.layers;
                // Stays 0 when there are no sorting layers.
                int plusBas = 0;
                int valeurLaPlusBasse = int.MaxValue;
                for (int i = 0; i < couches.Length; i++)
                {
                    int valeur = SortingLayer.GetLayerValueFromID(couches[i].id);
                    if (valeur < valeurLaPlusBasse)
                    {
                        valeurLaPlusBasse = valeur;
                        plusBas = couches[i].id;
                    }
                }

                s_calqueDeTri = plusBas;
            }

            return s_calqueDeTri;
        }


        /// <summary>
        /// Keeps the source next to its twin so Jumeau can tell a reused instance ID from the same
        /// material.
        /// </summary>
        private struct PaireDeJumeaux
        {
            public Material source;
            public Material jumeau;
        }
    }
}
