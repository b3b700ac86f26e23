namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La chronologie du moment des résultats : anticipation, révélation, tenue et réaction,
    /// selon le rang de rareté, le genre du moment et le régime d'animation.
    /// </summary>
    public static class UI2ChronologieDuMoment
    {
        /// <summary>Le rang du moment, bornage inclus.</summary>
        public static int Rang(int rarete) => UI2Rarete.Borner(rarete);

        /// <summary>
        /// Le temps total du moment à cette rareté et sous ce régime.
        /// </summary>
        public static float Total(int rarete, UI2GenreDeMoment genre,
            UI2Motion.Regime regime, bool sceneDObjet = true)
        {
            if (regime == UI2Motion.Regime.Desactive)
            {
                return 0f;
            }
            if (regime == UI2Motion.Regime.Reduit)
            {
                return 0.35f;
            }
            if (SansTenue(genre, sceneDObjet))
            {
                // Without a hold the reaction still lasts 0.40 s, whatever the genre.
                return Anticipation(rarete) + 0.35f + 0.40f;
            }
            // Only a worn item adds the 0.40 s creature return after the hold.
            return Anticipation(rarete) + 0.35f + Tenue(rarete) + (AUnEssai(genre) ? 0.40f : 0f);
        }

        /// <summary>Un objet porté a sa créature qui revient après la tenue.</summary>
        public static bool AUnEssai(UI2GenreDeMoment genre) => genre == UI2GenreDeMoment.ObjetPorte;

        /// <summary>La durée d'anticipation au rang de la rareté.</summary>
        public static float Anticipation(int rarete) => UI2Motion.RecompenseAnticipation[Rang(rarete)];

        /// <summary>La durée de tenue au rang de la rareté.</summary>
        public static float Tenue(int rarete) => UI2Motion.MomentTenue[Rang(rarete)];

        /// <summary>
        /// Le moment sans tenue : l'objet de la carte, et la récompense sans scène d'objet.
        /// </summary>
        public static bool SansTenue(UI2GenreDeMoment genre, bool sceneDObjet)
        {
            return genre == UI2GenreDeMoment.ObjetDeCarte
                || (genre == UI2GenreDeMoment.Effet && !sceneDObjet);
        }

        /// <summary>
        /// L'état du moment au temps <paramref name="t"/>.
        /// </summary>
        /// <param name="regime">Le régime d'animation.</param>
        public static UI2EtatDuMoment A(float t, int rarete, UI2GenreDeMoment genre,
            UI2Motion.Regime regime, int jour, bool sceneDObjet = true)
        {
            int rang = Rang(rarete);
            bool essai = AUnEssai(genre);
            float total = Total(rarete, genre, regime, sceneDObjet);
            var e = new UI2EtatDuMoment { halo = 1f, haloEchelle = 1f, objetEchelle = 1f, creatureEchelle = 1f,
                sujetOpacite = 1f, sujetEchelle = 1f, camera = 1f };
            if (regime == UI2Motion.Regime.Desactive)
            {
                e.phase = UI2PhaseDuMoment.Fini;
                e.creature = essai;
                e.actions = 1f;
                e.actionsArmees = true;
                // Disabled motion shows at most 7 ticks, the whole week at once.
                e.coches = UnityEngine.Mathf.Clamp(jour, 0, 7);
                e.revele = true;
                return e;
            }
            if (t < 0f)
            {
                // L'attente avant le moment : halo et sujet éteints.
                e.phase = UI2PhaseDuMoment.Anticipation;
                e.halo = 0f;
                e.sujetOpacite = 0f;
                e.sujetEchelle = regime == UI2Motion.Regime.Complet ? 0.5f : 1f;
                e.objetEchelle = regime == UI2Motion.Regime.Complet ? 0.5f : 1f;
                // Skip is offered only when the moment lasts over 0.6 s, and under Reduit (0.35 s)
                // never.
                e.passer = total > 0.6f;
                return e;
            }
            if (regime == UI2Motion.Regime.Reduit)
            {
                // Le moment assourdi : un fondu bref vers l'état final.
                float fondu = UnityEngine.Mathf.Clamp01(t / 0.35f);
                e.phase = t < 0.35f ? UI2PhaseDuMoment.Revelation : UI2PhaseDuMoment.Terminant;
                e.creature = essai;
                e.sujetOpacite = fondu;
                // Under Reduit the flash and actions still run, on the 0.35 s total.
                e.eclair = UI2Motion.MomentEclair[rang]
                    * (1f - OutQuart(UnityEngine.Mathf.Clamp01(t / 0.12f)));
                Actions(ref e, t, total);
                e.coches = UnityEngine.Mathf.Clamp(jour, 0, 7);
                e.revele = true;
                return e;
            }
            float anticipation = UI2Motion.RecompenseAnticipation[rang];
            float revelation = 0.35f;
            float tenue = SansTenue(genre, sceneDObjet) ? 0f : UI2Motion.MomentTenue[rang];
            float revele = anticipation;
            float finTenue = anticipation + revelation + tenue;

            // Le halo grandit pendant l'anticipation.
            if (anticipation > 0f && t < anticipation)
            {
                float grandit = InQuad(UnityEngine.Mathf.Clamp01(t / anticipation));
                e.halo = grandit;
                e.haloEchelle = UnityEngine.Mathf.Lerp(1.4f, 1f, grandit);
            }
            // The brightness dip peaks at 7 %.
            e.creux = 0.07f * Creux(t, anticipation, revelation);

            // L'apparition du sujet : de 0,5 à 1,15 puis retour à 1.
            float revelDe = t - revele;
            float pop = PopDeRevelation(revelDe, revelation);
            if (essai)
            {
                // Before the reveal, and during the hold, only the item shows; the creature
                // returns at the end of the hold.
                e.objetSeul = t >= revele && t < finTenue;
                e.objetEchelle = pop;
                e.creature = t >= finTenue;
                // La créature revient après la tenue, de 85 % à sa taille.
                e.creatureEchelle = t >= finTenue
                    ? UnityEngine.Mathf.Lerp(0.85f, 1f,
                        OutQuart(UnityEngine.Mathf.Clamp01((t - finTenue) / 0.40f)))
                    : 1f;
            }
            else
            {
                e.sujetOpacite = t >= revele ? 1f : 0f;
                e.sujetEchelle = t >= revele ? pop : 0.5f;
            }

            if (t >= revele)
            {
                // La révélation : rayons, éclair et, au rang le plus haut, la poussée de caméra.
                e.revele = true;
                e.rayons = OutQuart(UnityEngine.Mathf.Clamp01((t - revele) / 0.12f));
                e.rayonsAngle = -(t - revele) * 8f;
                e.eclair = UI2Motion.MomentEclair[rang]
                    * (1f - OutQuart(UnityEngine.Mathf.Clamp01((t - revele) / 0.12f)));
                // Rank 5 alone pushes the camera.
                if (rang == 5)
                {
                    e.camera = PousseeDeCamera(revelDe);
                }
            }

            if (jour > 0)
            {
                // Les coches du jour : avant la révélation, celles des jours passés se
                // remplissent une toutes les 0,05 s.
                int passees = UnityEngine.Mathf.Clamp(jour - 1, 0, 6);
                // Ticks start at one immediately and fill at 0.05 s each, capped at past days: day
                // 4 fills 3 by 0.1 s.
                int remplies = t >= 0f ? UnityEngine.Mathf.Min(passees, UnityEngine.Mathf.FloorToInt(t / 0.05f) + 1) : 0;
                e.coches = t >= revele
                    ? UnityEngine.Mathf.Clamp(jour, 0, 7)
                    : remplies;
            }

            // The phases follow the order anticipation, reveal, hold, reaction, ending; a zero
            // hold skips the hold phase.
            e.phase = t < revele ? UI2PhaseDuMoment.Anticipation
                : t < revele + revelation ? UI2PhaseDuMoment.Revelation
                : t < finTenue ? UI2PhaseDuMoment.Tenue
                : t < total ? UI2PhaseDuMoment.Reaction : UI2PhaseDuMoment.Terminant;
            Actions(ref e, t, total);
            return e;
        }

        /// <summary>
        /// Le creux de brillance : montée pendant l'anticipation, palier pendant la
        /// révélation, puis retombée en 0,22 s.
        /// </summary>
        public static float Creux(float t, float anticipation, float revelation)
        {
            if (t < 0f)
            {
                return 0f;
            }
            if (anticipation > 0f && t < anticipation)
            {
                return InQuad(t / anticipation);
            }
            float apres = t - anticipation;
            if (apres < revelation)
            {
                // With no anticipation the dip rises over 0.12 s instead of already being full.
                return anticipation > 0f ? 1f
                    : OutQuart(UnityEngine.Mathf.Clamp01(apres / 0.12f));
            }
            return 1f - OutQuart(UnityEngine.Mathf.Clamp01((apres - revelation) / 0.22f));
        }

        // Les actions apparaissent à la fin du moment ; « passer » tant qu'il dure.
        private static void Actions(ref UI2EtatDuMoment e, float t, float total)
        {
            // Actions fade in over 0.12 s once t reaches the total.
            e.actionsArmees = t >= total;
            e.actions = t >= total
                ? OutQuart(UnityEngine.Mathf.Clamp01((t - total) / 0.12f)) : 0f;
            e.passer = t < total && total > 0.6f;
        }

        /// <summary>L'échelle du sujet depuis le début de la révélation.</summary>
        public static float PopDeRevelation(float u, float revelation)
            => Pic(u, revelation, 0.5f);

        public static float Pic(float u, float duree, float depart)
        {
            if (u < 0f)
            {
                return depart;
            }
            if (u >= duree)
            {
                return 1f;
            }
            // Rises to 1.15 over the first 60 % of the duration, then settles to 1.
            float sommet = duree * 0.60f;
            return u < sommet
                ? UnityEngine.Mathf.Lerp(depart, 1.15f, OutQuart(u / sommet))
                : UnityEngine.Mathf.Lerp(1.15f, 1f,
                    InOutCubic((u - sommet) / (duree - sommet)));
        }

        /// <summary>
        /// La poussée de caméra depuis le début de la révélation : 4 pour cent sur 0,3 s,
        /// puis retour sur 0,5 s.
        /// </summary>
        public static float PousseeDeCamera(float u)
        {
            if (u < 0f)
            {
                return 1f;
            }
            return u < 0.30f
                ? UnityEngine.Mathf.Lerp(1f, 1.04f, InOutCubic(u / 0.30f))
                : u < 0.80f
                    ? UnityEngine.Mathf.Lerp(1.04f, 1f, InOutCubic((u - 0.30f) / 0.50f))
                    : 1f;
        }

        /// <summary>La courbe OutQuart.</summary>
        public static float OutQuart(float p)
        {
            float m = 1f - p;
            return 1f - m * m * m * m;
        }

        /// <summary>La courbe InQuad.</summary>
        public static float InQuad(float p) => p * p;

        /// <summary>La courbe InOutCubic.</summary>
        public static float InOutCubic(float p)
            => p < 0.5f ? 4f * p * p * p : 1f - UnityEngine.Mathf.Pow(-2f * p + 2f, 3f) * 0.5f;
    }
}
