/*
 * Waits until the UIManager singleton exists and UI2Bootstrap reports it ready, installs UI2 on
 * it, may attach runtime adapters, then waits for the legacy initial screen before entering the
 * UI2 menus. Each wait goes through an Attente, which measures seconds and frames, logs slowness
 * once, and then either shows a fallback screen and keeps waiting or abandons by destroying the
 * host, depending on the cached failure outcome. Install, adapter and entry failures become
 * strings rather than thrown exceptions and go through MontrerLeSecoursApres, whose retry callback
 * restarts Amorcer from the top. The first successful entry on a host hooks content preparation,
 * opens a telemetry session and may start a pool warm-up coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    internal sealed class UI2BootstrapHost : MonoBehaviour
    {
        /// <summary>
        /// Filled lazily by IssueDePanne on first use and then kept for the host's lifetime,
        /// including across retries started by Reprendre.
        /// </summary>
        private UI2Bootstrap.IssueDeLaPanne? issueDePanne;

        /// <summary>
        /// L'entrée ne se fait qu'une fois.
        /// </summary>
        private bool entreeFaite;

        public const int NaissancesParImageDePrechauffage = 2;
        /// <summary>
        /// Caps the warm-up loop, but the counter only advances on turns where TourDePrechauffage
        /// reported no work, so turns that did work do not use up this budget.
        /// </summary>
        public const int ImagesMaxiDePrechauffage = 1800;

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine; delegating to Amorcer lets Reprendre
        /// restart the same sequence later.
        /// </summary>
        private IEnumerator Start()
        {
            return Amorcer();
        }

        private IEnumerator Amorcer()
        {
            // Checks once per frame; Patienter returns false only after Abandon has already
            // destroyed the host.
            Attente attenteHote = new Attente("uimanager-jamais-pret");
            while (!Singleton<UIManager>.InstanceExists || !UI2Bootstrap.IsReadyToInstall(Singleton<UIManager>.Instance))
            {
                if (!Patienter(attenteHote))
                {
                    yield break;
                }

                yield return null;
            }

            // Freezes the measurement, releases any Mac hold and removes a fallback screen left up
            // during the wait before installing.
            CloreEtDireLaReprise(attenteHote);

            UIManager manager = Singleton<UIManager>.Instance;

            // Null means success; any other value is the failure cause that gets logged.
            string echecInstall = InstallerSansLever(manager);
            if (echecInstall != null)
            {
                // When no fallback path applies, the host is destroyed; when the fallback is
                // shown, the host stays alive so the screen's retry can call Reprendre.
                if (!MontrerLeSecoursApres("UI2_BOOTSTRAP_INSTALL_FAILED", echecInstall))
                {
                    Destroy(gameObject);
                }

                yield break;
            }

            // A null or empty entry skips the second wait and the menu entry entirely.
            string entry = UI2Bootstrap.ResolveBootEntryScreenName();

            string panneAdaptateurs = null;
            // Adapters attach in this order; an exception from one stops the rest, while those
            // already attached stay attached.
            if (UI2Bootstrap.ShouldAttachRuntimeAdapters(entry))
            {
                try
                {
                    UI2MiseAJour.AttendreLEntreeDesMenus();
                    UI2BackendClient.Attach(gameObject);
                    UI2GameBridge.Attach(gameObject);
                    UI2BattementSocial.Attach(gameObject);
                    UI2CanalTempsReel.Attach(gameObject);
                    UI2MatchmadeBench.Installer(gameObject);
                    Debug.Log("[BBBUI2] UI2_RUNTIME_ADAPTERS attached=1 entry=" + entry);
                }
                catch (Exception exc)
                {
                    panneAdaptateurs = "adaptateurs-en-panne type=" + exc.GetType().Name + " message=" + exc.Message;
                }
            }
            else
            {
                Debug.Log("[BBBUI2] UI2_RUNTIME_ADAPTERS attached=0 entry=none");
            }

            // Outside the fallback-screen outcome the adapter failure is only logged and boot goes
            // on to the entry.
            if (panneAdaptateurs != null && MontrerLeSecoursApres("UI2_RUNTIME_ADAPTERS", panneAdaptateurs))
            {
                yield break;
            }

            if (!string.IsNullOrEmpty(entry))
            {
                Attente attenteEntree = new Attente("ecran-initial-legacy-jamais-pousse");
                // If manager compares equal to null the loop ends and the else branch below
                // reports gestionnaire-perdu.
                while (manager != null && !UI2Bootstrap.EcranInitialLegacyPose(manager))
                {
                    if (!Patienter(attenteEntree))
                    {
                        // The entry outcome is still reported to UI2MiseAJour before giving up.
                        UI2MiseAJour.EntreeDesMenusFaite("attente-perdue");
                        yield break;
                    }

                    yield return null;
                }

                CloreEtDireLaReprise(attenteEntree);

                if (manager != null)
                {
                    Debug.Log("[BBBUI2] UI2_BOOT_ENTRY mode=ui2 screen=" + entry + " menusAvant=" + manager.GetNumMenusInStack() + " attenteHote=[" + attenteHote.Mesure() + "] attenteEntree=[" + attenteEntree.Mesure() + "]");
                    bool entreeOk = false;
                    string panneEntree = null;
                    try
                    {
                        // An entry screen already open counts as success without entering again.
                        if (UI2Bootstrap.EntreeDejaOuverte(entry))
                        {
                            UI2MiseAJour.EntreeDesMenusFaite("entree-deja-ouverte");
                            entreeOk = true;
                        }
                        else
                        {
                            entreeOk = UI2Bootstrap.EntrerDansLesMenus(entry);
                        }
                    }
                    catch (Exception exc)
                    {
                        panneEntree = "entree-en-panne screen=" + entry + " type=" + exc.GetType().Name + " message=" + exc.Message;
                    }

                    // A false return without an exception is recorded as entree-refusee so it
                    // reaches the same failure path.
                    if (!entreeOk && panneEntree == null)
                    {
                        panneEntree = "entree-refusee screen=" + entry;
                    }

                    if (panneEntree != null && MontrerLeSecoursApres("UI2_BOOT_ENTRY", panneEntree))
                    {
                        yield break;
                    }

                    // Amorcer can run again after a retry, and this guard keeps the hooks below to
                    // the first successful entry; the early return also skips OnBootstrapReady and
                    // the dev auto-advance on later runs.
                    if (entreeFaite)
                    {
                        yield break;
                    }

                    entreeFaite = true;

                    UI2PreparationDuContenu.Accrocher(this);

                    UI2TelemetrieAccroches.OuvrirLaSession();

                    if (UI2Bootstrap.PrechauffageDesReserves)
                    {
                        // Warm-up runs in its own coroutine so Amorcer finishes without waiting
                        // for it.
                        StartCoroutine(PrechaufferLesReserves());
                    }
                }
                else
                {
                    UI2MiseAJour.EntreeDesMenusFaite("gestionnaire-perdu");
                    if (MontrerLeSecoursApres("UI2_BOOT_ENTRY", "gestionnaire-perdu screen=" + entry))
                    {
                        yield break;
                    }
                }
            }
            else
            {
                Debug.Log("[BBBUI2] UI2_BOOT_ENTRY mode=" + (UI2Capture.IsArmed ? "capture-harness" : "legacy") + " screen=(aucun)");
            }
            // Reached by every path that did not yield break above, including an empty entry and
            // failures that were only logged.
            UI2Capture.OnBootstrapReady(this);

            if (string.Equals(entry, "UI2TitleScreen", StringComparison.Ordinal) &&
                UI2Bootstrap.ShouldObserveDevAutoAdvance(Debug.isDebugBuild, Application.isEditor))
            {
                StartCoroutine(WaitForDevAutoAdvance());
            }
        }

        public static int ImagesDePrechauffage { get; internal set; }

        /// <summary>
        /// Converting the method group once avoids creating a new delegate on every warm-up turn.
        /// </summary>
        private static readonly Func<bool> etapeDuPrechauffage = UI2Bootstrap.EtapeDePrechauffage;

        /// <summary>
        /// PrechauffageEnCours is true for the whole run, and the finally resets it on normal end,
        /// early yield break and the caught-exception exit alike.
        /// </summary>
        private IEnumerator PrechaufferLesReserves()
        {
            PrechauffageEnCours = true;
            try
            {
                // Delays the first turn by one frame after entry.
                yield return null;
                int travaillees = 0;
                while (travaillees < ImagesMaxiDePrechauffage)
                {
                    bool continuer;
                    bool travaille;
                    // C# forbids yield return inside a try that has a catch, so only the call is
                    // wrapped and a throw ends warm-up with a warning.
                    try
                    {
                        continuer = UI2Bootstrap.TourDePrechauffage(etapeDuPrechauffage, out travaille);
                    }
                    catch (Exception exc)
                    {
                        Debug.LogWarning("[BBBUI2] UI2_BOOTSTRAP_INSTALL_FAILED etape=prechauffage type=" + exc.GetType().Name + " message=" + exc.Message + " consequence=prechauffage-abandonne");
                        yield break;
                    }

                    // Example: 1800 turns reporting travaille=false end the loop, while turns
                    // reporting true with continuer=true never advance the counter, so only
                    // continuer=false or the exception stops them.
                    if (!travaille)
                    {
                        travaillees++;
                    }

                    if (!continuer)
                    {
                        yield break;
                    }

                    yield return null;
                }
            }
            finally
            {
                PrechauffageEnCours = false;
            }
        }

        /// <summary>
        /// Static, so other code can tell whether a warm-up is running on any host.
        /// </summary>
        public static bool PrechauffageEnCours { get; private set; }

        /// <summary>
        /// Polls once per frame for up to 20 real seconds and stops early once the top menu is no
        /// longer a UI2TitleScreen; the file at path is a one-shot trigger consumed by deleting it.
        /// </summary>
        private IEnumerator WaitForDevAutoAdvance()
        {
            string path = UI2Bootstrap.DevAutoAdvancePath();
            float waitingSince = Time.realtimeSinceStartup;
            // realtimeSinceStartup is not scaled by Time.timeScale, so a paused game still counts
            // toward the 20 seconds.
            while (Time.realtimeSinceStartup - waitingSince < 20f)
            {
                if (!(UI2Menus.SommetOuvert() is UI2TitleScreen))
                {
                    yield break;
                }

                bool fichierConsomme = false;
                try
                {
                    if (File.Exists(path))
                    {
                        // The file is deleted before Open runs, so it triggers only once even if
                        // Open refuses.
                        File.Delete(path);
                        fichierConsomme = true;
                    }
                }
                catch (Exception exc)
                {
                    Debug.LogError("[BBBUI2] UI2_DEV_AUTO_ADVANCE status=erreur path=" + path + " detail=" + exc.Message);
                    yield break;
                }

                if (fichierConsomme)
                {
                    bool ouvert = UI2Menus.Open("UI2EcrinScreen");
                    Debug.Log("[BBBUI2] UI2_DEV_AUTO_ADVANCE status=" + (ouvert ? "ouvert" : "refuse") + " screen=UI2EcrinScreen");
                    yield break;
                }

                yield return null;
            }

            Debug.LogWarning("[BBBUI2] UI2_DEV_AUTO_ADVANCE status=expire secondes=" + 20f.ToString());
        }

        /// <summary>
        /// Returns true to keep waiting, false once the host has been abandoned. Nominale waits
        /// silently; past nominal patience without having to yield, slowness is logged once; when
        /// it must yield, the fallback-screen outcome shows the screen once and keeps waiting, and
        /// any other outcome abandons.
        /// </summary>
        private bool Patienter(Attente attente)
        {
            UI2Bootstrap.Patience etat = attente.Juger();
            if (etat == UI2Bootstrap.Patience.Nominale)
            {
                return true;
            }

            if (!UI2Bootstrap.DoitRendreLaMain(etat, UI2Capture.IsArmed))
            {
                attente.DireLaLenteurUneFois();
                return true;
            }

            // With this outcome the wait is never abandoned here; it ends only when the condition
            // becomes true or the host is destroyed.
            if (IssueDePanne() == UI2Bootstrap.IssueDeLaPanne.EcranDeSecours)
            {
                attente.DireLaLenteurUneFois();
                attente.MontrerLeSecoursUneFois(etat);
                return true;
            }

            Abandon(attente, etat);
            return false;
        }

        private UI2Bootstrap.IssueDeLaPanne IssueDePanne()
        {
            if (!issueDePanne.HasValue)
            {
                // Computed from capture arming and the entry name at the moment of the first call.
                issueDePanne = UI2Bootstrap.IssueDUnePanne(UI2Capture.IsArmed, UI2Bootstrap.ResolveBootEntryScreenName());
            }

            return issueDePanne.Value;
        }

        private static string InstallerSansLever(UIManager manager)
        {
            // The development hook is checked first; when it fires, Install is never called.
            if (UI2Bootstrap.ConsommerLaPanneDeDeveloppement("installation"))
            {
                return "install-refuse-par-le-crochet-de-developpement";
            }

            try
            {
                return UI2Bootstrap.Install(manager) ? null : "install-refuse";
            }
            catch (Exception exc)
            {
                return "install-en-panne type=" + exc.GetType().Name + " message=" + exc.Message;
            }
        }

        /// <summary>
        /// Returns true whenever the fallback outcome applies, even if the screen could not be
        /// shown, and callers then stop the boot; false means the failure was only logged.
        /// </summary>
        private bool MontrerLeSecoursApres(string tag, string cause)
        {
            if (IssueDePanne() != UI2Bootstrap.IssueDeLaPanne.EcranDeSecours)
            {
                Debug.LogError("[BBBUI2] " + tag + " detail=" + cause + " consequence=aucun-ecran-ui2");
                return false;
            }

            bool affiche = UI2SecoursDeBoot.Montrer(cause, Reprendre) != null;
            Debug.LogError("[BBBUI2] " + tag + " detail=" + cause + " consequence=" + (affiche ? "ecran-de-secours-jamais-le-legacy" : "secours-impossible-l-ecran-d-origine-peut-rester-visible"));
            return true;
        }

        /// <summary>
        /// Removes the screen and runs a fresh Amorcer that waits again from scratch; issueDePanne
        /// and entreeFaite keep their values.
        /// </summary>
        private void Reprendre()
        {
            UI2SecoursDeBoot.Retirer("reessayer");
            Debug.Log("[BBBUI2] UI2_BOOTSTRAP_SECOURS geste=reessayer consequence=amorce-relancee");
            StartCoroutine(Amorcer());
        }

        private static void CloreEtDireLaReprise(Attente attente)
        {
            // Closing first makes the Mesure in the log below report the totals frozen at
            // resumption.
            attente.Clore();
            attente.LeverLaRetenueDuMac();

            bool secoursRetire = attente.RetirerLeSecoursSiPose();
            // The late-resumption line is logged only when slowness was reported during this wait.
            if (!attente.LenteurDite)
            {
                return;
            }

            Debug.Log("[BBBUI2] UI2_BOOTSTRAP_REPRISE_TARDIVE sujet=" + attente.Sujet + " " + attente.Mesure() +
                " secours=" + (secoursRetire ? "retire" : "aucun") + " consequence=bascule-ui2-faite-en-retard");
        }

        private void Abandon(Attente attente, UI2Bootstrap.Patience patience)
        {
            Debug.LogError("[BBBUI2] UI2_BOOTSTRAP_WAIT_TIMEOUT reason=" + attente.Sujet + " patience=" + patience + " " + attente.Mesure() + " consequence=aucun-ecran-ui2");
            if (UI2Capture.IsArmed)
            {
                // Exit code 5 when running under the capture harness.
                Application.Quit(5);
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Chronomètre d'attente commun.
        /// </summary>
        private sealed class Attente
        {
            private readonly string sujet;
            /// <summary>
            /// Started at construction and advanced by Juger; it also tracks how long the start was
            /// held.
            /// </summary>
            private readonly UI2Bootstrap.HorlogeDAttente horloge;

            private bool lenteurDite;
            private bool retenueDite;

            private bool retenueDuMacPosee;

            private bool secoursPose;

            /// <summary>
            /// Set even when the screen could not be shown, so a failed attempt is not retried
            /// every frame until Rearmer clears it.
            /// </summary>
            private bool secoursTente;

            /// <summary>
            /// Once set, Mesure reports the stored totals instead of live ones.
            /// </summary>
            private bool close;
            private float secondesCloses;
            private int framesCloses;

            internal Attente(string sujet)
            {
                this.sujet = sujet;
                horloge = new UI2Bootstrap.HorlogeDAttente(Time.realtimeSinceStartup, Time.frameCount);
            }

            internal string Sujet => sujet;

            internal bool LenteurDite => lenteurDite;

            internal UI2Bootstrap.Patience Juger()
            {
                // The hold is passed to the clock; the log below states patience is not spent
                // while content is being prepared.
                bool retenu = ContentUpdateBarriere.RetientLeDemarrage;
                UI2Bootstrap.Patience etat = horloge.Avancer(Time.realtimeSinceStartup, Time.frameCount, retenu);
                if (retenu && !retenueDite)
                {
                    retenueDite = true;
                    Debug.Log("[BBBUI2] UI2_BOOTSTRAP_ATTENTE_RETENUE sujet=" + sujet + (ContentUpdateBarriere.RetenueDeDeveloppementEnCours ? " cause=barriere-de-contenu-simulee" : " cause=barriere-de-contenu") + " consequence=la-patience-ne-se-depense-pas-tant-que-le-contenu-se-prepare");
                }

                // Runs on every judgment so the Mac hold follows the barrier state both ways.
                SuivreLaRetenueDuMac(retenu);
                return etat;
            }

            private void SuivreLaRetenueDuMac(bool retenu)
            {
                // Simulated development holds never notify SolvedexMiseAJourMac; retenueDuMacPosee
                // pairs each raise with at most one release.
                if (retenu && !retenueDuMacPosee && !ContentUpdateBarriere.RetenueDeDeveloppementEnCours)
                {
                    retenueDuMacPosee = true;
                    SolvedexMiseAJourMac.DemarrageRetenuParLeContenu();
                    return;
                }

                if (!retenu)
                {
                    LeverLaRetenueDuMac();
                }
            }

            internal void LeverLaRetenueDuMac()
            {
                if (!retenueDuMacPosee)
                {
                    return;
                }

                retenueDuMacPosee = false;
                SolvedexMiseAJourMac.BarriereDeContenuFranchie();
            }

            internal void MontrerLeSecoursUneFois(UI2Bootstrap.Patience patience)
            {
                if (secoursTente)
                {
                    return;
                }

                secoursTente = true;
                bool affiche = UI2SecoursDeBoot.Montrer(sujet, Rearmer) != null;
                secoursPose = affiche;

                Debug.LogError("[BBBUI2] UI2_BOOTSTRAP_SECOURS reason=" + sujet + " patience=" + patience + " " + Mesure() +
                    " consequence=" + (affiche ? "ecran-de-secours-jamais-le-legacy-on-continue-d-attendre" : "secours-impossible-on-continue-d-attendre"));
            }

            private void Rearmer()
            {
                // Restarts the clock and clears both fallback flags so the screen can show again
                // once the fresh patience runs out.
                horloge.Rearmer(Time.realtimeSinceStartup, Time.frameCount);
                secoursPose = false;
                secoursTente = false;
                UI2SecoursDeBoot.Retirer("reessayer");
                Debug.Log("[BBBUI2] UI2_BOOTSTRAP_SECOURS geste=reessayer sujet=" + sujet + " consequence=patience-neuve-on-continue-d-attendre");
            }

            internal bool RetirerLeSecoursSiPose()
            {
                // True only if a screen was actually shown and not yet removed.
                if (!secoursPose)
                {
                    return false;
                }

                secoursPose = false;
                UI2SecoursDeBoot.Retirer("reprise-tardive sujet=" + sujet);
                return true;
            }

            internal void Clore()
            {
                // Idempotent, so the first call's totals stay.
                if (close)
                {
                    return;
                }

                close = true;
                secondesCloses = horloge.SecondesTotales(Time.realtimeSinceStartup);
                framesCloses = horloge.ImagesTotales(Time.frameCount);
            }

            internal string Mesure()
            {
                // Example: closed at 3.2 s and 190 frames, every later call reports secondes=3.2
                // frames=190 whatever the current time.
                float secondes = close ? secondesCloses : horloge.SecondesTotales(Time.realtimeSinceStartup);
                int frames = close ? framesCloses : horloge.ImagesTotales(Time.frameCount);
                string retenue = horloge.RetenueVue
                    ? " retenue=[secondes=" + horloge.RetenueSecondes.ToString("F1") + " frames=" + horloge.RetenueImages + "]"
                    : string.Empty;
                // The 20 s and 1200 f bounds are fixed text in the log, not values read from the
                // clock.
                return "secondes=" + secondes.ToString("F1") + " frames=" + frames + retenue + " bornes=" + 20f.ToString() + "s/" + 1200 + "f";
            }

            internal void DireLaLenteurUneFois()
            {
                // Logs at most once per Attente, and Rearmer does not reset it.
                if (lenteurDite)
                {
                    return;
                }

                lenteurDite = true;
                Debug.LogWarning("[BBBUI2] UI2_BOOTSTRAP_ATTENTE_LENTE sujet=" + sujet + " " + Mesure() + " consequence=on-continue-d-attendre-la-bascule-nest-pas-abandonnee");
            }
        }
    }
}
