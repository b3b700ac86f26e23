using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Vus des accessoires : un badge marque un vrai accessoire possédé qui n'a
    /// encore jamais été montré. À la première observation d'un compte, ses
    /// accessoires déjà possédés forment la ligne de base, puis le marqueur est
    /// ajouté en dernier et le tout est écrit en une fois.
    /// </summary>
    public static class UI2NouveautesDesAccessoires
    {
        public const string Tag = "UI2_NOUVEAUTES_ACCESSOIRES";
        public const string NomDuFichier = "accessoires-vus.json";
        public const string MarqueDeBase = "§ligne-de-base";
        private static readonly UI2MemoireLocaleParCompte memoire =
            new UI2MemoireLocaleParCompte(NomDuFichier, 2000, Tag);

        private static readonly string[] Categories =
        {
            "hats",
            "glasses",
            "shoes",
        };

        public static UI2MemoireLocaleParCompte Memoire { get { return memoire; } }

        public static int Version { get { return memoire.Version; } }

        public static bool EstNouveau(UI2Stubs.Cosmetique o)
        {
            string compte;
            // Generated pieces and unowned items never get a badge, even if they are unseen.
            return o.cle != null && o.possede
                && !UI2Cosmetiques.EstUnePieceGeneree(o.cle)
                && Suivre(out compte)
                && !memoire.Contient(compte, o.cle);
        }

        public static bool CategorieANouveau(string categorie)
        {
            string compte;
            if (!Suivre(out compte))
                return false;
            IList<UI2Stubs.Cosmetique> liste = UI2Stubs.CosmetiquesDe(categorie);
            for (int index = 0; liste != null && index < liste.Count; index++)
            {
                UI2Stubs.Cosmetique o = liste[index];
                if (o.possede && !string.IsNullOrEmpty(o.cle)
                    && !UI2Cosmetiques.EstUnePieceGeneree(o.cle)
                    && !memoire.Contient(compte, o.cle))
                    return true;
            }
            return false;
        }

        public static void Vu(string cle)
        {
            string compte;
            if (string.IsNullOrEmpty(cle) || !Suivre(out compte))
                return;
            // The account id alone is the key. Appends past 2000 drop the earliest seen keys
            // first, and those then count as unseen again.
            memoire.Ranger(compte, cle, enTete: false);
        }

        /// <summary>
        /// Première observation d'un compte dont le snapshot est chargé : la ligne
        /// de base est écrite (une seule fois) avant que ses accessoires possédés
        /// ne deviennent observables. Renvoie false sans rien écrire tant qu'un
        /// compte et un snapshot chargé ne sont pas disponibles.
        /// </summary>
        private static bool Suivre(out string compte)
        {
            compte = UI2RecentsDeLaCollection.Compte();
            UI2BackendSnapshot snap = UI2Stubs.BackendSnapshot;
            // Without a snapshot, setting CompteDesBancs counts as loaded.
            bool charge = snap != null ? snap.CosmeticsLoaded : UI2RecentsDeLaCollection.CompteDesBancs != null;
            if (compte == null || !charge)
                return false;
            // The marker is the proof that the baseline was taken. It is added only after all
            // owned keys, so an account without it is rebuilt from scratch.
            if (!memoire.Contient(compte, MarqueDeBase))
            {
                foreach (string categorie in Categories)
                {
                    IList<UI2Stubs.Cosmetique> liste = UI2Stubs.CosmetiquesDe(categorie);
                    for (int index = 0; liste != null && index < liste.Count; index++)
                    {
                        UI2Stubs.Cosmetique o = liste[index];
                        if (o.possede && !string.IsNullOrEmpty(o.cle))
                            memoire.Ranger(compte, o.cle, enTete: false, ecrire: false);
                    }
                }
                memoire.Ranger(compte, MarqueDeBase, enTete: false, ecrire: false);
                memoire.Ecrire();
            }
            return true;
        }
    }
}
