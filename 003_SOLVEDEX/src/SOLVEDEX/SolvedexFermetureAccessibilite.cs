using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Au demontage du lecteur Windows 64 bits, neutralise le gestionnaire
    /// d'accessibilite du moteur, apres avoir reconnu l'image du moteur par
    /// ses en-tetes et par les octets de deux sites de code.
    /// </summary>
    public static class SolvedexFermetureAccessibilite
    {
        /// <summary>
        /// This tag is repeated literally in the log prefix built by Executer.
        /// </summary>
        public const string Tag = "[SolvedexFermetureAccessibilite]";

        /// <summary>
        /// Expected PE header values. Any mismatch refuses before the first write.
        /// </summary>
        internal const ushort MachineAttendue = 0x8664; // IMAGE_FILE_MACHINE_AMD64
        internal const uint HorodatageAttendu = 1782272570u;
        /// <summary>
        /// This also bounds every read in LireLeModule, so no RVA read can reach past this size.
        /// </summary>
        internal const uint TailleDImageAttendue = 0x2436000; // 37 969 920 octets
        // Deux sites de code qui lisent le meme gestionnaire global par
        // adressage RIP-relatif.
        internal const uint RvaSiteDestruction = 0xB1D74F;
        /// <summary>
        /// The two sites must resolve to the same RVA, otherwise the verdict is refused.
        /// </summary>
        internal const uint RvaSiteFenetre = 0x8051BE;
        // Decalages de la racine et du drapeau dans le gestionnaire.
        internal const int DecalageRacine = 24; // +0x18
        /// <summary>
        /// DecalageRacine is read as a pointer and DecalageDrapeau as a single byte, both relative
        /// to the manager address.
        /// </summary>
        internal const int DecalageDrapeau = 40; // +0x28

        /// <summary>
        /// Set to 1 by Interlocked.Exchange on the first Executer call that reaches that check. It
        /// is never reset, so any later call returns "deja-faite".
        /// </summary>
        private static int dejaFait;

        /// <summary>
        /// Force le branchement hors lecteur Windows 64 bits, pour le banc
        /// d'essai.
        /// </summary>
        internal static bool ForcerLeBranchementPourLeBanc;

        /// <summary>
        /// Reconnaissance pure d'un lecteur par ses octets. Separee de
        /// l'acces memoire pour etre testable avec un faux lecteur ; le
        /// puits n'est atteint ensuite qu'avec les adresses qu'elle
        /// rend.
        /// </summary>
        public static Verdict Verifier(LecteurParRva lire)
        {
            // Any exception from the injected reader becomes a refusal named after the exception
            // type instead of propagating.
            try
            {
                // En-tete DOS, puis en-tete PE.
                var dos = lire(0, 64);
                // The DOS header must be at least 64 bytes because the PE offset (e_lfanew) is
                // read at byte 60.
                if (dos == null || dos.Length < 64 || dos[0] != (byte)'M' || dos[1] != (byte)'Z')
                {
                    return Verdict.Refus("en-tete-dos");
                }
                // The bound is checked before the offset is cast to uint, so a negative or very
                // large value never reaches the reader.
                int posePe = BitConverter.ToInt32(dos, 60);
                if (posePe <= 0 || posePe > 4096)
                {
                    return Verdict.Refus("en-tete-pe-hors-limites");
                }

                // 84 bytes covers the 4-byte signature, the 20-byte file header, and the optional
                // header up to and including SizeOfImage, which occupies bytes 80 to 83.
                var entete = lire((uint)posePe, 84);
                if (entete == null || entete.Length < 84 || entete[0] != (byte)'P'
                    || entete[1] != (byte)'E' || entete[2] != 0 || entete[3] != 0)
                {
                    return Verdict.Refus("signature-pe");
                }
                // The Machine field sits right after the 4-byte "PE\0\0" signature, and
                // TimeDateStamp follows at offset 8.
                ushort machine = BitConverter.ToUInt16(entete, 4);
                if (machine != MachineAttendue)
                {
                    return Verdict.Refus("machine");
                }
                uint horodatage = BitConverter.ToUInt32(entete, 8);
                if (horodatage != HorodatageAttendu)
                {
                    return Verdict.Refus("horodatage");
                }
                // Offset 24 is the optional header magic (4 + 20). 0x020B identifies PE32+. The
                // constant shares its value with the manager root offset, not its meaning.
                if (BitConverter.ToUInt16(entete, DecalageRacine) != 0x020B)
                {
                    return Verdict.Refus("pe32-plus");
                }
                // SizeOfImage sits at optional header offset 56, which is 24 + 56 = 80.
                if (BitConverter.ToUInt32(entete, 80) != TailleDImageAttendue)
                {
                    return Verdict.Refus("taille-d-image");
                }

                // Both sites are checked in full before the RVAs are compared, so the refusal
                // reason names the first site that failed.
                string refus = VerifierUnSite(lire, RvaSiteDestruction, OctetsSiteDestruction,
                        AdressagesDestruction, "site-destruction", out uint geDestruction);
                if (refus != null)
                {
                    return Verdict.Refus(refus);
                }
                refus = VerifierUnSite(lire, RvaSiteFenetre, OctetsSiteFenetre,
                        AdressagesFenetre, "site-fenetre", out uint geFenetre);
                if (refus != null)
                {
                    return Verdict.Refus(refus);
                }

                // Two independent code sites must agree on the manager's global slot before it is
                // trusted.
                if (geDestruction != geFenetre)
                {
                    return Verdict.Refus("emplacements-divergents");
                }
                // The pointer-sized slot must lie fully inside the image. A zero RVA is refused as
                // well.
                if (geDestruction == 0 || geDestruction + (ulong)IntPtr.Size > TailleDImageAttendue)
                {
                    return Verdict.Refus("emplacement-hors-image");
                }

                return new Verdict
                {
                    Applicable = true,
                    Raison = "signature-reconnue",
                    RvaDuGestionnaire = geDestruction,
                };
            }
            catch (Exception exception)
            {
                return Verdict.Refus("lecture-" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Compare les octets du site a ceux attendus, puis verifie que ses
        /// operandes RIP-relatifs visent tous le meme emplacement. Rend null
        /// si le site est reconnu, sinon la raison du refus.
        /// </summary>
        private static string VerifierUnSite(LecteurParRva lire, uint rvaDuSite,
            byte[] attendus, int[] adressages, string nom, out uint rvaCommune)
        {
            // On refusal rvaCommune stays 0, which the caller never uses because it returns first.
            rvaCommune = 0;
            var octets = lire(rvaDuSite, attendus.Length);
            // A short read or a null read (RVA out of bounds) counts as unreadable rather than as
            // a byte mismatch.
            if (octets == null || octets.Length != attendus.Length)
            {
                return nom + "-illisible";
            }
            for (int indice = 0; indice < attendus.Length; indice++)
            {
                if (octets[indice] != attendus[indice])
                {
                    // The reason names the first differing index, for example
                    // "site-fenetre-octet-3".
                    return nom + "-octet-" + indice.ToString(CultureInfo.InvariantCulture);
                }
            }
            // Entries come in pairs: the position of the 32-bit displacement, then the offset
            // where the instruction ends. RIP-relative addresses count from the end of the
            // instruction.
            for (int paire = 0; paire < adressages.Length; paire += 2)
            {
                int decalage = BitConverter.ToInt32(octets, adressages[paire]);
                // For example, with a site at 0xB1D74F, an end offset of 7 and displacement d, the
                // target is 0xB1D756 + d. A negative d wraps correctly through the uint cast.
                uint rva = (uint)(rvaDuSite + adressages[paire + 1] + decalage);
                if (paire == 0)
                {
                    rvaCommune = rva;
                }
                else if (rva != rvaCommune)
                {
                    return nom + "-adressages-divergents";
                }
            }
            return null;
        }

        /// <summary>
        /// Retire la racine du gestionnaire, remet son drapeau a zero et
        /// demande la deconnexion si le drapeau etait pose.
        /// </summary>
        public static Resultat Neutraliser(IntPtr baseDuModule, uint rvaDuGestionnaire,
            IMemoire memoire, Action deconnecter)
        {
            // The global slot holds a pointer to the manager. A null pointer means no manager
            // exists and nothing is written.
            var gestionnaire = memoire.LirePointeur(Decaler(baseDuModule, rvaDuGestionnaire));
            if (gestionnaire == IntPtr.Zero)
            {
                return new Resultat
                {
                    Issue = "gestionnaire-absent",
                    Drapeau = -1,
                    Deconnexion = "rien",
                };
            }

            // The flag is read before the root is cleared so that its prior value can drive the
            // disconnect decision and be reported.
            byte avant = memoire.LireOctet(Decaler(gestionnaire, DecalageDrapeau));
            // La racine d'abord, le drapeau ensuite.
            memoire.EcrirePointeur(Decaler(gestionnaire, DecalageRacine), IntPtr.Zero);

            string deconnexion = "rien";
            // The flag is cleared and the disconnect callback is invoked only when the flag was
            // set. Otherwise deconnexion stays "rien".
            if (avant != 0)
            {
                memoire.EcrireOctet(Decaler(gestionnaire, DecalageDrapeau), 0);
                // A throwing callback is recorded by type name and never escapes, so the result is
                // always returned.
                try
                {
                    if (deconnecter != null)
                    {
                        deconnecter();
                    }
                    // This also reads "faite" when deconnecter is null, because no callback counts
                    // as done.
                    deconnexion = "faite";
                }
                catch (Exception exception)
                {
                    deconnexion = "echec-" + exception.GetType().Name;
                }
            }

            return new Resultat
            {
                Issue = "neutralisee",
                Drapeau = avant,
                Deconnexion = deconnexion,
            };
        }

        private static IntPtr Decaler(IntPtr adresse, long decalage)
        {
            // The address is widened to 64 bits before adding. This path runs only when
            // IntPtr.Size is 8.
            return new IntPtr(adresse.ToInt64() + decalage);
        }

        /// <summary>
        /// Never throws. Every outcome, including exceptions, becomes a single log line that is
        /// also returned.
        /// </summary>
        public static string Executer()
        {
            string issue;
            try
            {
                issue = ExecuterSansJournal();
            }
            catch (Exception exception)
            {
                issue = "issue=refusee raison=exception-" + exception.GetType().Name;
            }
            issue = "[SolvedexFermetureAccessibilite] UIA_FERMETURE " + issue;
            UnityEngine.Debug.Log(issue);
            return issue;
        }

        /// <summary>
        /// Tout est examine avant la moindre ecriture. Un lecteur non
        /// Windows 64 bits, un second appel, un module introuvable ou une
        /// image non reconnue s'arretent ici sans rien toucher.
        /// </summary>
        private static string ExecuterSansJournal()
        {
            // This repeats the DoitBrancher condition, so even a forced registration stays inert
            // off the 64-bit Windows player.
            if (Application.isEditor || Application.platform != RuntimePlatform.WindowsPlayer || IntPtr.Size != 8)
            {
                return "issue=inerte raison=hors-lecteur-windows-64";
            }
            // This check is atomic, because both quitting and unloading are subscribed and either
            // may fire.
            if (Interlocked.Exchange(ref dejaFait, 1) != 0)
            {
                return "issue=deja-faite";
            }

            IntPtr module = ModuleDuMoteur();
            if (module == IntPtr.Zero)
            {
                return "issue=inerte raison=module-introuvable";
            }

            // The reader closes over the module base. Every read goes through the bounds check in
            // LireLeModule.
            var verdict = Verifier((uint rva, int longueur) =>
            {
                return LireLeModule(module, rva, longueur);
            });
            if (!verdict.Applicable)
            {
                return "issue=inerte raison=" + verdict.Raison + " consequence=demontage-d-unity-inchange";
            }

            // The RVA comes only from an applicable verdict, so writes target only the slot
            // confirmed by both sites.
            var resultat = Neutraliser(module, verdict.RvaDuGestionnaire,
                new MemoireDuProcessus(), Deconnecter);
            return "issue=" + resultat.Issue
                + " drapeau=" + resultat.Drapeau.ToString(CultureInfo.InvariantCulture)
                + " deconnexion=" + resultat.Deconnexion
                + " racine=retiree";
        }

        /// <summary>
        /// Copie les octets de l'image. La taille attendue borne tout
        /// acces : un RVA trop grand depasserait l'image en memoire.
        /// </summary>
        private static byte[] LireLeModule(IntPtr module, uint rva, int longueur)
        {
            // The check is done in ulong, so rva + longueur cannot wrap around in uint arithmetic.
            if (longueur <= 0 || ((ulong)rva + (ulong)longueur > TailleDImageAttendue))
            {
                return null;
            }

            byte[] octets = new byte[longueur];
            Marshal.Copy(Decaler(module, rva), octets, 0, longueur);
            return octets;
        }

        /// <summary>
        /// Vrai seulement pour le lecteur Windows 64 bits, hors editeur.
        /// </summary>
        internal static bool DoitBrancher(RuntimePlatform plateforme, bool editeur, int taillePointeur)
        {
            return !editeur && plateforme == RuntimePlatform.WindowsPlayer && taillePointeur == 8;
        }

        /// <summary>
        /// Inscrit la fermeture sur l'arret et le dechargement de
        /// l'application.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void Brancher()
        {
            // The bench flag bypasses the platform test for registration only. ExecuterSansJournal
            // checks the platform again.
            if (!ForcerLeBranchementPourLeBanc && !DoitBrancher(Application.platform, Application.isEditor, IntPtr.Size))
            {
                return;
            }

            // Both events call the same handler, and the dejaFait guard makes the second call a
            // no-op.
            Application.quitting += AuDemontage;
            Application.unloading += AuDemontage;
        }

        private static void AuDemontage()
        {
            Executer();
        }

        /// <summary>
        /// Module du moteur : non resolu dans ce client, ce qui laisse la
        /// fermeture inerte.
        /// </summary>
        private static IntPtr ModuleDuMoteur()
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Deconnexion demandee apres la pose du drapeau ; sans effet.
        /// </summary>
        private static void Deconnecter()
        {
        }

        internal static readonly byte[] OctetsSiteDestruction = new byte[]
        {
            72, 139, 5, 106, 92, 99, 1, 76, 137, 116, 36, 88, 128, 120, 40, 0,
            116, 45, 72, 139, 5, 88, 92, 99, 1, 198, 64, 40, 0, 255, 21, 142,
            162, 18, 1, 72, 139, 13, 55, 1, 114, 1, 69, 51, 201, 69, 51, 192,
            51, 210, 72, 139, 137, 224, 0, 0, 0, 255, 21, 106, 162, 18, 1
        };

        internal static readonly byte[] OctetsSiteFenetre = new byte[]
        {
            131, 251, 231, 15, 133, 212, 4, 0, 0, 72, 139, 5, 242, 225, 148, 1,
            76, 139, 72, 24, 77, 133, 201, 15, 132, 192, 4, 0, 0, 72, 139, 13,
            206, 134, 163, 1, 76, 139, 195, 73, 139, 215, 72, 139, 137, 224, 0, 0,
            0, 255, 21, 3, 40, 68, 1, 72, 139, 13, 196, 225, 148, 1, 68, 136,
            105, 40
        };

        // Paires (position de l'operande, fin de l'instruction) dans le site.
        private static readonly int[] AdressagesDestruction = new int[] { 3, 7, 21, 25 };
        /// <summary>
        /// Each array lists two (operand position, instruction end) pairs for its site, and both
        /// pairs must resolve to the same RVA.
        /// </summary>
        private static readonly int[] AdressagesFenetre = new int[] { 12, 16, 58, 62 };

        /// <summary>
        /// Memoire vive du processus, lue et ecrite par Marshal.
        /// </summary>
        private sealed class MemoireDuProcessus : IMemoire
        {
            public IntPtr LirePointeur(IntPtr adresse)
            {
                return Marshal.ReadIntPtr(adresse);
            }

            public byte LireOctet(IntPtr adresse)
            {
                return Marshal.ReadByte(adresse);
            }

            public void EcrireOctet(IntPtr adresse, byte valeur)
            {
                Marshal.WriteByte(adresse, valeur);
            }

            public void EcrirePointeur(IntPtr adresse, IntPtr valeur)
            {
                Marshal.WriteIntPtr(adresse, valeur);
            }
        }

        /// <summary>
        /// Lecteur de l'image, injecte : (rva, longueur) → octets, ou
        /// null si le RVA sort de l'image.
        /// </summary>
        public delegate byte[] LecteurParRva(uint rva, int longueur);

        /// <summary>
        /// Resultat : Applicable plus le RVA du gestionnaire, ou une
        /// raison de refus lisible dans le bilan.
        /// </summary>
        public struct Verdict
        {
            /// <summary>
            /// When Applicable is false, RvaDuGestionnaire is 0 and must not be used.
            /// </summary>
            public bool Applicable;
            public string Raison;
            public uint RvaDuGestionnaire;

            public static Verdict Refus(string raison)
            {
                return new Verdict { Applicable = false, Raison = raison };
            }
        }

        /// <summary>
        /// Acces memoire injecte a la neutralisation ; un faux peut le
        /// remplacer pour les tests.
        /// </summary>
        public interface IMemoire
        {
            IntPtr LirePointeur(IntPtr adresse);
            byte LireOctet(IntPtr adresse);
            void EcrireOctet(IntPtr adresse, byte valeur);
            void EcrirePointeur(IntPtr adresse, IntPtr valeur);
        }

        /// <summary>
        /// Bilan de la fermeture effective, champs nus pour la ligne du
        /// bilan.
        /// </summary>
        public struct Resultat
        {
            /// <summary>« neutralisee » ou « gestionnaire-absent ».</summary>
            public string Issue;
            /// <summary>Drapeau du gestionnaire avant la pose ; -1 sans gestionnaire.</summary>
            public int Drapeau;
            /// <summary>« faite » / « echec-… » / « rien ».</summary>
            public string Deconnexion;
        }
    }
}
