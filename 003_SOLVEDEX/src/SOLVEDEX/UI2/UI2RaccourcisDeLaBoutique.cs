namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ce que la boutique fait des boutons de manette et des touches du clavier —
    /// la décision pure, sans câblage.
    /// </summary>
    public static class UI2RaccourcisDeLaBoutique
    {
        /// <summary>
        /// Les gestes. Une valeur retirée ne se réutilise jamais.
        /// </summary>
        public enum Geste
        {
            /// <summary>
            /// The numbers are fixed explicitly so a stored or compared value keeps its meaning
            /// when new gestures are added.
            /// </summary>
            Aucun,
            RayonPrecedent = 1,
            RayonSuivant = 2,
            ActionDeLaFiche = 3,
            ChangerDeCreature = 4,
            Retour = 5,

            Confirmer = 10,
            Annuler = 11,
            BasculerLaVue = 12,
            Fermer = 20,
            RevenirAuxPacks = 21,
            Payer = 22
        }

        /// <summary>
        /// Les boutons pressés pendant la trame.
        /// </summary>
        public struct Appuis
        {
            /// <summary>Entrée.</summary>
            public bool entree;
            public bool echap;

            /// <summary>Q/E — changer de rayon.</summary>
            public bool toucheQ;
            public bool toucheE;

            /// <summary>Barre d'espace.</summary>
            public bool espace;

            /// <summary>V — basculer la vue dans la confirmation.</summary>
            public bool toucheV;

            /// <summary>Les boutons de la manette.</summary>
            public bool a;
            public bool b;
            public bool x;
            public bool y;

            /// <summary>Les gâchettes : le même effet que Q et E.</summary>
            public bool lt;
            public bool rt;
        }

        /// <summary>
        /// Le geste sur la page de la boutique.
        /// </summary>
        public static Geste DeLaPage(Appuis appuis, bool actionDeLaFicheActive, bool entreeAuFocus)
        {
            // Back is checked first, so pressing back together with any other button always
            // returns.
            if (appuis.b || appuis.echap) return Geste.Retour;
            if (appuis.toucheQ || appuis.lt) return Geste.RayonPrecedent;
            if (appuis.toucheE || appuis.rt) return Geste.RayonSuivant;
            // X is ignored while the sheet's action is inactive, so a disabled button cannot be
            // triggered from the pad.
            if (appuis.x && actionDeLaFicheActive) return Geste.ActionDeLaFiche;
            if (appuis.y) return Geste.ChangerDeCreature;
            return Geste.Aucun;
        }

        /// <summary>
        /// Le geste dans la fenêtre de confirmation d'achat. Un achat en vol ne
        /// s'annule pas et ne se confirme pas une seconde fois.
        /// </summary>
        public static Geste DeLaConfirmation(Appuis appuis, bool inerte, bool achatEnVol, bool annulerAuFocus,
            bool basculeDisponible = false, bool basculeAuFocus = false)
        {
            // Cancel is refused while a purchase is in flight, and then falls through to the inert
            // check, which returns Aucun.
            if ((appuis.b || appuis.echap) && !achatEnVol) return Geste.Annuler;
            // The view toggle comes before the inert check, so it still works in an inert dialog.
            if (basculeDisponible && !achatEnVol && (appuis.y || appuis.toucheV)) return Geste.BasculerLaVue;
            if (inerte || achatEnVol) return Geste.Aucun;
            // Enter confirms only when neither Cancel nor the toggle holds focus, so Enter on
            // those buttons is left to them; X always confirms.
            if (appuis.x || (appuis.entree && !annulerAuFocus && !basculeAuFocus)) return Geste.Confirmer;
            return Geste.Aucun;
        }

        /// <summary>
        /// Le geste dans la fenêtre de recharge : le retour ramène aux packs avant
        /// de payer, et ferme sinon.
        /// </summary>
        public static Geste DeLaRecharge(Appuis appuis, bool avantDePayer, bool payerActif, bool creationEnVol)
        {
            if (appuis.b || appuis.echap)
                return !avantDePayer || creationEnVol ? Geste.Fermer : Geste.RevenirAuxPacks;
            if (avantDePayer && appuis.x && payerActif && !creationEnVol) return Geste.Payer;
            return Geste.Aucun;
        }
    }
}
