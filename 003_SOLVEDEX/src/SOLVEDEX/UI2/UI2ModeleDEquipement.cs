namespace SOLVEDEX.UI2
{
    // Le modèle pur des vitrines et des fiches : qu'est-ce que la carte a le droit de montrer,
    // à quoi le joueur touche/clique d'abord, et où ce qu'il regarde se trouve. Ce fichier
    // ne connaît ni Unity ni l'inventaire : tous les booléens viennent des sites d'appel.
    public static class UI2ModeleDEquipement
    {
        // Ce que décrit un pilier d'une carte d'objet.
        public struct Carte
        {
            public bool aucun;
            public bool possede;
            public bool porte;
            public bool emote;
            public bool indisponible;
            public bool enVente;
            public UI2SourcesDesObjets.Destination destination;
            public bool familleReglable;
            public bool visage;
            public bool designeeSansToucher;
        }

        // Le geste au toucher d'une carte.
        public enum Geste { Designer, Equiper, Retirer, Essayer, Placer }

        /// <summary>
        /// The order of the checks is the rule: indisponible wins over everything, then the None
        /// card, then ownership, then emote. An unavailable but owned item therefore only gets
        /// selected.
        /// </summary>
        public static Geste AuToucher(Carte c)
        {
            // Un objet indisponible ne fait que se désigner.
            if (c.indisponible) return Geste.Designer;
            // La carte Aucun retire ce qui est porté ; déjà portée, elle ne fait que se désigner.
            if (c.aucun) return c.porte ? Geste.Designer : Geste.Retirer;
            // Sans la propriété, le front revient à essayer.
            if (!c.possede) return Geste.Essayer;
            // Un jeu de mime se pose sur la créature.
            if (c.emote) return Geste.Placer;
            // An owned, already worn item only gets selected; touching it again never unequips it.
            return c.porte ? Geste.Designer : Geste.Equiper;
        }

        public enum ActionPrincipale
        {
            Aucune, Equiper, Acheter, VoirAuPasse, VoirLeClassement, Placer, Indisponible
        }

        public enum ActionSecondaire
        {
            Aucune, Ajuster, EquiperEtAjuster
        }

        // Le bouton principal que la carte affiche.
        public static ActionPrincipale Principale(Carte c)
        {
            if (c.indisponible) return ActionPrincipale.Indisponible;

            // La carte Aucun ne propose « équiper » que si elle n'est pas portée et qu'elle a été désignée.
            if (c.aucun)
                return !c.porte && c.designeeSansToucher ? ActionPrincipale.Equiper : ActionPrincipale.Aucune;

            // From here on the card is neither unavailable nor the None card.
            if (c.possede)
            {
                if (c.porte) return ActionPrincipale.Aucune;
                // Propriété vraie + jeu de mime : le geste est « placer sur ma créature ».
                if (c.emote) return ActionPrincipale.Placer;
                // An owned item offers Equiper only once it has been selected without touching, so
                // the first tap selects and the button confirms.
                if (!c.designeeSansToucher) return ActionPrincipale.Aucune;
                return ActionPrincipale.Equiper;
            }

            // Sale beats destination: an unowned item on sale today shows Acheter even if it also
            // sits in the pass or ranked.
            if (c.enVente) return ActionPrincipale.Acheter;
            switch (c.destination)
            {
                case UI2SourcesDesObjets.Destination.Passe: return ActionPrincipale.VoirAuPasse;
                case UI2SourcesDesObjets.Destination.Classement: return ActionPrincipale.VoirLeClassement;
                default: return ActionPrincipale.Aucune;
            }
        }

        // Le bouton secondaire d'ajustement que la carte prête au pilier.
        public static ActionSecondaire Secondaire(Carte c)
        {
            // familleReglable gates everything, faces included: a face in a non-adjustable family
            // gets no secondary button.
            if (!c.familleReglable) return ActionSecondaire.Aucune;
            // Un visage s'ajuste toujours.
            if (c.visage) return ActionSecondaire.Ajuster;
            // « Indisponible » n'a rien d'une possession.
            if (c.aucun || !c.possede || c.indisponible || c.emote) return ActionSecondaire.Aucune;
            // Worn items adjust directly; owned but unworn items must be equipped first, hence
            // EquiperEtAjuster.
            return c.porte ? ActionSecondaire.Ajuster : ActionSecondaire.EquiperEtAjuster;
        }

        // La ligne de port d'un pilier : par créature ou pour tout le compte ; la carte Aucun
        // portée utilise le terme fourni par le site d'appel.
        public static string LigneDePort(Carte c, bool parCreature, string nomDeLaCreature,
            string langue, string termeDuVide = null)
        {
            // Per-creature mode with no creature name yields nothing rather than a line with an
            // empty name. In account mode the name may be empty and is still passed to the term.
            if (c.aucun && c.porte && !string.IsNullOrEmpty(termeDuVide))
                return parCreature && string.IsNullOrEmpty(nomDeLaCreature)
                    ? string.Empty
                    : UI2Strings.Format(termeDuVide, langue, "{0}", nomDeLaCreature);
            // Only an owned, worn, non-emote, non-None card gets a wear line.
            if (!c.porte || c.aucun || c.emote || !c.possede) return string.Empty;
            if (parCreature)
                return string.IsNullOrEmpty(nomDeLaCreature)
                    ? string.Empty
                    : UI2Strings.Format("ui2_vitrine_porte_par", langue, "Worn by {0}", nomDeLaCreature);
            return UI2Strings.Resolve("ui2_vitrine_porte_compte", langue, "Equipped for all your creatures");
        }
    }
}
