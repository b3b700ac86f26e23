/*
 * Provides one factory per event type. Each factory gets a stamped event from Neuf, which draws
 * the next sequence number of the current session, and then fills its properties. Closed-set
 * values go through NormaliserEnum, text goes through Borner, and numbers go through Nombre, which
 * drops NaN and infinities. Required text is always added, even when empty, while most optional
 * numbers are added only when positive. MatchNetwork flattens a network summary with Compte,
 * Mesure and Suite, which clamp, round and order values. Every factory call except SessionEndDe
 * and a null MatchNetwork uses up a sequence number, whether or not the event is ever sent.
 */
namespace SOLVEDEX.UI2
{
    using System;

    // Les événements eux-mêmes. Chaque fabrique pose les propriétés OBLIGATOIRES du
    // contrat : un événement sans elles ne sert à rien côté collecteur. Les valeurs
    // passent par NormaliserEnum et Borner AVANT de toucher les budgets : cette
    // couche ne suppose jamais que ses appelants se tiennent sages.
    public static partial class UI2Telemetrie
    {
        /// <summary>
        /// launch_seconds is added only for a positive value. Zero, negatives and NaN, for which
        /// the comparison is false, leave it out.
        /// </summary>
        public static UI2EvenementTelemetrie AppOpen(bool premierLancement, double secondes)
        {
            var e = Neuf(TypeAppOpen);
            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("is_first_launch", premierLancement));
            if (secondes > 0)
            {
                Nombre(e, "launch_seconds", secondes);
            }

            return e;
        }

        /// <summary>
        /// This overload forwards a refused count of zero, so the event carries no
        /// vault_fallback_refused property.
        /// </summary>
        public static UI2EvenementTelemetrie SessionStart(
            string plateforme,
            string version,
            string langue,
            string os,
            string modele,
            string gpu,
            string palierDeQualite,
            int largeur,
            int hauteur,
            bool premierLancement)
        {
            return SessionStart(plateforme, version, langue, os, modele, gpu, palierDeQualite, largeur, hauteur, premierLancement, 0);
        }

        // Remplace la propriété vault_fallback_refused d'un événement déjà construit.
        public static void PorterLesReplisRefuses(UI2EvenementTelemetrie e, int replisRefuses)
        {
            if (e == null || replisRefuses <= 0)
            {
                return;
            }

            // Removing before adding leaves at most one property with this key. The new one goes
            // at the end of the list, so it is the first optional property dropped if the object
            // exceeds 2048 bytes.
            e.proprietes.RemoveAll((UI2ProprieteTelemetrie p) => p.clef == "vault_fallback_refused");
            Nombre(e, "vault_fallback_refused", replisRefuses);
        }

        /// <summary>
        /// platform and client_version are always present, even when empty. The other text
        /// properties disappear when empty after trimming. screen_w and screen_h are added even
        /// when zero.
        /// </summary>
        public static UI2EvenementTelemetrie SessionStart(
            string plateforme,
            string version,
            string langue,
            string os,
            string modele,
            string gpu,
            string palierDeQualite,
            int largeur,
            int hauteur,
            bool premierLancement,
            int replisRefuses)
        {
            var e = Neuf(TypeSessionStart);
            TexteObligatoire(e, "platform", plateforme, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "client_version", version, LongueurMaximaleDeChaine);
            Texte(e, "language", langue, LongueurMaximaleDeChaine);
            Texte(e, "os", os, LongueurMaximaleDeChaine);
            Texte(e, "device_model", modele, LongueurMaximaleDeChaine);
            Texte(e, "gpu", gpu, LongueurMaximaleDeChaine);
            Texte(e, "quality_tier", palierDeQualite, LongueurMaximaleDeChaine);
            Nombre(e, "screen_w", largeur);
            Nombre(e, "screen_h", hauteur);
            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("is_first_launch", premierLancement));
            if (replisRefuses > 0)
            {
                Nombre(e, "vault_fallback_refused", replisRefuses);
            }

            return e;
        }

        public static UI2EvenementTelemetrie Heartbeat(string etat, string ecran, double secondes)
        {
            var e = Neuf(TypeHeartbeat);
            // The state is normalized. For example, "loading" becomes "other", which is itself a
            // member of EtatsDeBattement.
            TexteObligatoire(e, "state", NormaliserEnum(etat, EtatsDeBattement), LongueurMaximaleDeChaine);
            Texte(e, "screen", ecran, LongueurMaximaleDeChaine);
            Nombre(e, "interval_seconds", secondes);
            return e;
        }

        public static UI2EvenementTelemetrie SessionEnd(string raison, double secondes)
        {
            var e = Neuf(TypeSessionEnd);
            // The reason is normalized, so a value outside the set, null included, is sent as
            // "other".
            TexteObligatoire(e, "reason", NormaliserEnum(raison, RaisonsDeFin), LongueurMaximaleDeChaine);
            if (secondes > 0)
            {
                Nombre(e, "duration_seconds", secondes);
            }

            return e;
        }

        // Le session_end d'une session qui n'est pas la courante : il porte la session
        // et le numéro d'ordre donnés, sans toucher à la séquence de la session courante.
        public static UI2EvenementTelemetrie SessionEndDe(
            string sessionOrpheline,
            string raison,
            double secondes,
            int seq)
        {
            var e = new UI2EvenementTelemetrie();
            e.eventId = FabriqueDIdentifiant();
            e.type = TypeSessionEnd;
            e.occurredAt = Instant(Horloge());
            e.seq = seq;
            e.sessionId = sessionOrpheline;
            // The reason is not passed through Borner. NormaliserEnum can only return a member of
            // RaisonsDeFin or "other", and both are short.
            e.proprietes.Add(UI2ProprieteTelemetrie.Texte(
                "reason",
                NormaliserEnum(raison, RaisonsDeFin)));
            if (secondes > 0)
            {
                e.proprietes.Add(UI2ProprieteTelemetrie.Nombre("duration_seconds", secondes));
            }

            return e;
        }

        public static UI2EvenementTelemetrie LoginSucceeded(string methode, bool compteNeuf)
        {
            var e = Neuf(TypeLoginSucceeded);
            // is_new_account is always sent, including when it is false.
            TexteObligatoire(e, "method", NormaliserEnum(methode, MethodesDeConnexion), LongueurMaximaleDeChaine);
            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("is_new_account", compteNeuf));
            return e;
        }

        public static UI2EvenementTelemetrie LoginFailed(string raison)
        {
            var e = Neuf(TypeLoginFailed);
            // The reason is free text, only trimmed and cut to 128 characters.
            TexteObligatoire(e, "reason", raison, LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie HubEntered()
        {
            return Neuf(TypeHubEntered);
        }

        public static UI2EvenementTelemetrie QueueJoined(string mode)
        {
            var e = Neuf(TypeQueueJoined);
            TexteObligatoire(e, "mode", NormaliserEnum(mode, Modes), LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie QueueLeft(string mode, string raison, double attente)
        {
            var e = Neuf(TypeQueueLeft);
            TexteObligatoire(e, "mode", NormaliserEnum(mode, Modes), LongueurMaximaleDeChaine);
            TexteObligatoire(e, "reason", NormaliserEnum(raison, RaisonsDeSortieDeFile), LongueurMaximaleDeChaine);
            Nombre(e, "wait_seconds", attente);
            return e;
        }

        /// <summary>
        /// players, teams and bots are added only when positive. is_ranked and is_custom are always
        /// sent. map is optional, while match_id and creature are required even when empty.
        /// </summary>
        public static UI2EvenementTelemetrie MatchStarted(
            string matchId,
            string mode,
            string map,
            string creature,
            int joueurs,
            int equipes,
            bool classe,
            bool personnalise,
            int bots)
        {
            var e = Neuf(TypeMatchStarted);
            TexteObligatoire(e, "match_id", matchId, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "mode", NormaliserEnum(mode, Modes), LongueurMaximaleDeChaine);
            Texte(e, "map", map, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "creature", creature, LongueurMaximaleDeChaine);
            if (joueurs > 0)
            {
                Nombre(e, "players", joueurs);
            }

            if (equipes > 0)
            {
                Nombre(e, "teams", equipes);
            }

            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("is_ranked", classe));
            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("is_custom", personnalise));
            if (bots > 0)
            {
                Nombre(e, "bots", bots);
            }

            return e;
        }

        /// <summary>
        /// duration_seconds is required and always added unless it is NaN or infinite. score is
        /// kept whenever it is nonzero, negatives included. placement, kills, deaths and rounds
        /// appear only when positive.
        /// </summary>
        public static UI2EvenementTelemetrie MatchEnded(
            string matchId,
            string mode,
            string map,
            string creature,
            string resultat,
            int placement,
            double duree,
            double score,
            int kills,
            int deaths,
            int manches)
        {
            var e = Neuf(TypeMatchEnded);
            TexteObligatoire(e, "match_id", matchId, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "mode", NormaliserEnum(mode, Modes), LongueurMaximaleDeChaine);
            Texte(e, "map", map, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "creature", creature, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "result", NormaliserEnum(resultat, ResultatsDeMatch), LongueurMaximaleDeChaine);
            if (placement > 0)
            {
                Nombre(e, "placement", placement);
            }

            Nombre(e, "duration_seconds", duree);
            if (score != 0)
            {
                Nombre(e, "score", score);
            }

            if (kills > 0)
            {
                Nombre(e, "kills", kills);
            }

            if (deaths > 0)
            {
                Nombre(e, "deaths", deaths);
            }

            if (manches > 0)
            {
                Nombre(e, "rounds", manches);
            }

            return e;
        }

        /// <summary>
        /// Only the phase comes from a closed set. The reason is free text, and match_id is dropped
        /// when empty.
        /// </summary>
        public static UI2EvenementTelemetrie Disconnect(string phase, string raison, string matchId)
        {
            var e = Neuf(TypeDisconnect);
            TexteObligatoire(e, "phase", NormaliserEnum(phase, PhasesDeDeconnexion), LongueurMaximaleDeChaine);
            TexteObligatoire(e, "reason", raison, LongueurMaximaleDeChaine);
            Texte(e, "match_id", matchId, LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie ShopViewed(string section)
        {
            var e = Neuf(TypeShopViewed);
            TexteObligatoire(e, "section", section, LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie OfferViewed(string produit, string section)
        {
            var e = Neuf(TypeOfferViewed);
            TexteObligatoire(e, "product_id", produit, LongueurMaximaleDeChaine);
            Texte(e, "section", section, LongueurMaximaleDeChaine);
            return e;
        }

        /// <summary>
        /// price is always added, and a price of 0 is kept.
        /// </summary>
        public static UI2EvenementTelemetrie PurchaseStarted(string produit, string devise, double prix)
        {
            var e = Neuf(TypePurchaseStarted);
            TexteObligatoire(e, "product_id", produit, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "currency", NormaliserEnum(devise, Devises), LongueurMaximaleDeChaine);
            Nombre(e, "price", prix);
            return e;
        }

        public static UI2EvenementTelemetrie PurchaseCompleted(string produit, string devise, double prix, string achatId)
        {
            var e = Neuf(TypePurchaseCompleted);
            TexteObligatoire(e, "product_id", produit, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "currency", NormaliserEnum(devise, Devises), LongueurMaximaleDeChaine);
            Nombre(e, "price", prix);
            // purchase_id is optional and is omitted when the identifier is null or blank.
            Texte(e, "purchase_id", achatId, LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie PurchaseFailed(string produit, string devise, string raison)
        {
            var e = Neuf(TypePurchaseFailed);
            TexteObligatoire(e, "product_id", produit, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "currency", NormaliserEnum(devise, Devises), LongueurMaximaleDeChaine);
            TexteObligatoire(e, "reason", raison, LongueurMaximaleDeChaine);
            return e;
        }

        /// <summary>
        /// context is optional, but it is normalized first. A null context becomes "other", which
        /// is non-empty, so Texte always adds it.
        /// </summary>
        public static UI2EvenementTelemetrie CreatureSelected(string creature, string contexte)
        {
            var e = Neuf(TypeCreatureSelected);
            TexteObligatoire(e, "creature", creature, LongueurMaximaleDeChaine);
            Texte(e, "context", NormaliserEnum(contexte, ContextesDeCreature), LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie CosmeticEquipped(string item, string emplacement)
        {
            var e = Neuf(TypeCosmeticEquipped);
            TexteObligatoire(e, "item_id", item, LongueurMaximaleDeChaine);
            Texte(e, "slot", emplacement, LongueurMaximaleDeChaine);
            return e;
        }

        /// <summary>
        /// The setting's value is free text, cut to 128 characters and dropped when blank.
        /// </summary>
        public static UI2EvenementTelemetrie SettingsChanged(string clef, string valeur)
        {
            var e = Neuf(TypeSettingsChanged);
            TexteObligatoire(e, "key", clef, LongueurMaximaleDeChaine);
            Texte(e, "value", valeur, LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie FeedbackSubmitted(string categorie)
        {
            var e = Neuf(TypeFeedbackSubmitted);
            TexteObligatoire(e, "category", NormaliserEnum(categorie, CategoriesDeFeedback), LongueurMaximaleDeChaine);
            return e;
        }

        /// <summary>
        /// fps_avg is the only required number and is always added. The percentile and memory
        /// figures appear only when positive. context is normalized, so it is never empty.
        /// </summary>
        public static UI2EvenementTelemetrie PerfSample(
            double fpsMoyen,
            double fpsP5,
            double frameMsP95,
            double memoireMo,
            string palier,
            string contexte,
            string matchId)
        {
            var e = Neuf(TypePerfSample);
            Nombre(e, "fps_avg", fpsMoyen);
            if (fpsP5 > 0)
            {
                Nombre(e, "fps_p5", fpsP5);
            }

            if (frameMsP95 > 0)
            {
                Nombre(e, "frame_ms_p95", frameMsP95);
            }

            if (memoireMo > 0)
            {
                Nombre(e, "memory_mb", memoireMo);
            }

            Texte(e, "quality_tier", palier, LongueurMaximaleDeChaine);
            TexteObligatoire(e, "context", NormaliserEnum(contexte, ContextesDePerf), LongueurMaximaleDeChaine);
            Texte(e, "match_id", matchId, LongueurMaximaleDeChaine);
            return e;
        }

        // Un résumé absent ne produit aucun événement plutôt qu'une ligne vide.
        public static UI2EvenementTelemetrie MatchNetwork(PlayableOnlineClientNetworkSummary r)
        {
            if (r == null)
            {
                return null;
            }

            var e = Neuf(TypeMatchNetwork);
            TexteObligatoire(e, "hosted_match_id", r.HostedMatchId, LongueurMaximaleDeChaine);
            // Unlike the other counters, seat goes through Nombre without clamping.
            Nombre(e, "seat", r.Seat);
            TexteObligatoire(e, "platform", NormaliserEnum(r.Platform, PlateformesReseau), LongueurMaximaleDeChaine);
            TexteObligatoire(e, "network_type", NormaliserEnum(r.NetworkType, TypesDeReseau), LongueurMaximaleDeChaine);
            TexteObligatoire(e, "end_reason", NormaliserEnum(r.EndReason, FinsDeMatchReseau), LongueurMaximaleDeChaine);
            // The value is capped at one day, then rounded to one decimal, and negatives become
            // zero. For example, 123.456 gives 123.5 and 100000 gives 86400. NaN passes through
            // Math.Min as NaN and is dropped.
            Nombre(e, "duration_s", Arrondi(Math.Min(JourS, r.DurationSeconds), 1));
            // These two version strings get tighter caps than the default, 32 and 64 characters.
            Texte(e, "shell_version", r.ShellVersion, 32);
            Texte(e, "content_release", r.ContentRelease, 64);
            Compte(e, "protocol_version", r.ProtocolVersion, 1000000);
            Compte(e, "variant_id", r.VariantId, 65535);
            Compte(e, "players", r.Players, 16);
            Compte(e, "snapshot_rate_hz", r.SnapshotRateHz, 1000);
            Compte(e, "rtt_samples", r.RttSamples, BorneCompte);
            // Each group of percentiles is written with one decimal, capped at 60000 ms and forced
            // non-decreasing, so p50 <= p95 <= max still holds after cleaning.
            Suite(e, 1, BorneMs, "rtt_ms_p50", r.RttMsP50, "rtt_ms_p95", r.RttMsP95, "rtt_ms_max", r.RttMsMax);
            Mesure(e, "rtt_var_ms", r.RttVarMs, 1, BorneMs);
            Compte(e, "snapshots_received", r.SnapshotsReceived, BorneCompte);
            Compte(e, "snapshots_lost", r.SnapshotsLost, BorneCompte);
            Compte(e, "snapshots_reordered", r.SnapshotsReordered, BorneCompte);
            Mesure(e, "jitter_ms_p95", r.JitterMsP95, 1, BorneMs);
            Compte(e, "input_ack_samples", r.InputAckSamples, BorneCompte);
            Suite(e, 1, BorneMs, "input_ack_ms_p50", r.InputAckMsP50, "input_ack_ms_p95", r.InputAckMsP95, "input_ack_ms_max", r.InputAckMsMax);
            Compte(e, "input_pose_samples", r.InputPoseSamples, BorneCompte);
            Suite(e, 1, BorneMs, "input_pose_ms_p50", r.InputPoseMsP50, "input_pose_ms_p95", r.InputPoseMsP95, "input_pose_ms_max", r.InputPoseMsMax);
            Compte(e, "input_pose_timeouts", r.InputPoseTimeouts, BorneCompte);
            Compte(e, "underrun_count", r.UnderrunCount, BorneCompte);
            // The total underrun time gets a wider ceiling of one day in milliseconds, 86,400,000,
            // whereas its p95 keeps the 60000 ms ceiling.
            Mesure(e, "underrun_ms", r.UnderrunMs, 1, JourS * 1000d);
            Mesure(e, "underrun_ms_p95", r.UnderrunMsP95, 1, BorneMs);
            Suite(e, 1, BorneMs, "cushion_ms_p50", r.CushionMsP50, "cushion_ms_p95", r.CushionMsP95, "cushion_ms_max", r.CushionMsMax);
            Suite(e, 1, BorneMs, "cushion_eff_ms_p50", r.CushionEffMsP50, "cushion_eff_ms_p95", r.CushionEffMsP95, "cushion_eff_ms_max", r.CushionEffMsMax);
            // Cushion intervals keep two decimals and are capped at 1000.
            Suite(e, 2, 1000, "cushion_iv_p50", r.CushionIntervalsP50, "cushion_iv_p95", r.CushionIntervalsP95, "cushion_iv_max", r.CushionIntervalsMax);
            Mesure(e, "cushion_floor_s", r.CushionFloorSeconds, 1, JourS);
            Mesure(e, "cushion_above_s", r.CushionAboveSeconds, 1, JourS);
            Compte(e, "hitch_resets_local", r.HitchResetsLocal, BorneCompte);
            Compte(e, "hitch_resets_server", r.HitchResetsServer, BorneCompte);
            // Byte rates are whole numbers, rounded to zero decimals and capped at one billion.
            Suite(e, 0, 1000000000, "snapshot_bytes_s_p50", r.SnapshotBytesPerSecondP50, "snapshot_bytes_s_p95", r.SnapshotBytesPerSecondP95, "snapshot_bytes_s_max", r.SnapshotBytesPerSecondMax);
            Compte(e, "frames", r.Frames, BorneCompte);
            // This group has four keys, so p99 is also kept between p95 and max.
            Suite(e, 1, BorneMs, "frame_ms_p50", r.FrameMsP50, "frame_ms_p95", r.FrameMsP95, "frame_ms_p99", r.FrameMsP99, "frame_ms_max", r.FrameMsMax);
            // Cadence effective : 0 Hz veut dire sans mesure, la propriété est alors omise.
            if (r.CadenceMinHz > 0)
            {
                Compte(e, "cadence_min_hz", r.CadenceMinHz, 1000);
            }

            // cadence_drops is always added, even at zero, unlike cadence_min_hz and
            // redundancy_max just around it.
            Compte(e, "cadence_drops", r.CadenceDrops, 1000000);
            if (r.RedundancyMax > 0)
            {
                Compte(e, "redundancy_max", r.RedundancyMax, 64);
            }

            Compte(e, "contaminated_snapshots", r.ContaminatedSnapshots, BorneCompte);
            Compte(e, "network_changes", r.NetworkChanges, 1000000);
            Mesure(e, "cadence_60_s", r.Cadence60Seconds, 1, JourS);
            Mesure(e, "cadence_40_s", r.Cadence40Seconds, 1, JourS);
            Mesure(e, "cadence_30_s", r.Cadence30Seconds, 1, JourS);
            Mesure(e, "cadence_20_s", r.Cadence20Seconds, 1, JourS);

            // Corrections autoritaires, si le résumé en porte.
            if (r.HasCorrections)
            {
                // The correction counters are added only when HasCorrections is set, so a summary
                // without them sends no zeros.
                Compte(e, "corrections_retained", r.CorrectionsRetained, BorneCompte);
                Compte(e, "corrections_adopted", r.CorrectionsAdopted, BorneCompte);
                Compte(e, "corrections_teleport", r.CorrectionsTeleport, BorneCompte);
            }

            // Mesures d'écho, si le résumé en porte.
            if (r.HasEcho)
            {
                // echo_share is a fraction, with three decimals and a ceiling of 1.
                Mesure(e, "echo_share", r.EchoShare, 3, 1d);
                Compte(e, "echo_exits", r.EchoExits, BorneCompte);
                // The echo gaps keep three decimals, are capped at 1000 and are ordered mean <=
                // max.
                Suite(e, 3, 1000, "echo_ack_gap_mean", r.EchoAckGapMean, "echo_ack_gap_max", r.EchoAckGapMax);
                Suite(e, 3, 1000, "echo_seam_gap_mean", r.EchoSeamGapMean, "echo_seam_gap_max", r.EchoSeamGapMax);
            }

            return e;
        }

        // Les compteurs se bornent côté client au lieu de risquer un rejet de lot :
        // un lot rejeté n'envoie rien, et perdre la mesure du match coûte plus qu'un
        // compteur majoré.
        private static void Compte(UI2EvenementTelemetrie e, string clef, long valeur, long maximum)
        {
            Nombre(e, clef, Math.Min(maximum, Math.Max(0, valeur)));
        }

        /// <summary>
        /// NaN is the marker callers read as "omit", so infinities are folded into it. Negatives
        /// become 0, and midpoints round away from zero. For example, 2.25 at one decimal gives
        /// 2.3, and -3 gives 0.
        /// </summary>
        private static double Arrondi(double valeur, int decimales)
        {
            if (double.IsNaN(valeur) || double.IsInfinity(valeur))
            {
                return double.NaN;
            }

            return Math.Round(Math.Max(0d, valeur), decimales, MidpointRounding.AwayFromZero);
        }

        // Propriété ARRONDIE avant le compte des octets UTF-8 : un float brut
        // peut déborder le budget de 2 KiB.
        private static void Mesure(UI2EvenementTelemetrie e, string clef, double valeur, int decimales, double maximum)
        {
            double vraie = Arrondi(valeur, decimales);
            if (!double.IsNaN(vraie))
            {
                Nombre(e, clef, Math.Min(maximum, vraie));
            }
        }

        // Quantiles forcés croissants dans le client : p50 <= p95 <= max.
        // Paires : clé puis valeur.
        private static void Suite(UI2EvenementTelemetrie e, int decimales, double maximum, params object[] paires)
        {
            double precedente = 0;
            for (int i = 0; i + 1 < paires.Length; i += 2)
            {
                double vraie = Arrondi((double)paires[i + 1], decimales);
                if (double.IsNaN(vraie))
                {
                    continue;
                }

                // The cap is applied before the raise. The floor never exceeds the maximum, so no
                // output can exceed it either.
                vraie = Math.Min(maximum, vraie);
                if (vraie < precedente)
                {
                    vraie = precedente;
                }

                precedente = vraie;
                Nombre(e, (string)paires[i], vraie);
            }
        }

        public static UI2EvenementTelemetrie SocialAction(string action)
        {
            var e = Neuf(TypeSocialAction);
            TexteObligatoire(e, "action", NormaliserEnum(action, ActionsSociales), LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie TutorialStarted(int etape)
        {
            // The tutorial events share Tutoriel, which differs only in the type name.
            return Tutoriel(TypeTutorialStarted, etape);
        }

        public static UI2EvenementTelemetrie TutorialCompleted(int etape)
        {
            return Tutoriel(TypeTutorialCompleted, etape);
        }

        public static UI2EvenementTelemetrie TutorialSkipped(int etape)
        {
            return Tutoriel(TypeTutorialSkipped, etape);
        }

        public static UI2EvenementTelemetrie WarmupOffered(string origine)
        {
            var e = Neuf(TypeWarmupOffered);
            TexteObligatoire(e, "origin", NormaliserEnum(origine, OriginesDEchauffement), LongueurMaximaleDeChaine);
            return e;
        }

        public static UI2EvenementTelemetrie WarmupStarted(string origine, bool rejeu)
        {
            var e = Neuf(TypeWarmupStarted);
            TexteObligatoire(e, "origin", NormaliserEnum(origine, OriginesDEchauffement), LongueurMaximaleDeChaine);
            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("replay", rejeu));
            return e;
        }

        /// <summary>
        /// step and elapsed_seconds are always added. Math.Round here uses the default to-even
        /// rounding, unlike Arrondi, so 2.25 becomes 2.2, and negatives are not clamped.
        /// </summary>
        public static UI2EvenementTelemetrie WarmupStep(string etape, int rang, double secondes)
        {
            var e = Neuf(TypeWarmupStep);
            TexteObligatoire(e, "step_id", NormaliserEnum(etape, EtapesDEchauffement), LongueurMaximaleDeChaine);
            Nombre(e, "step", rang);
            Nombre(e, "elapsed_seconds", System.Math.Round(secondes, 1));
            return e;
        }

        public static UI2EvenementTelemetrie WarmupCompleted(double secondes, bool gagne, int etapesAtteintes)
        {
            var e = Neuf(TypeWarmupCompleted);
            // The duration is rounded to one decimal with to-even rounding. won and steps_reached
            // are always added.
            Nombre(e, "duration_seconds", System.Math.Round(secondes, 1));
            e.proprietes.Add(UI2ProprieteTelemetrie.Booleen("won", gagne));
            Nombre(e, "steps_reached", etapesAtteintes);
            return e;
        }

        public static UI2EvenementTelemetrie WarmupSkipped(string origine)
        {
            var e = Neuf(TypeWarmupSkipped);
            TexteObligatoire(e, "origin", NormaliserEnum(origine, OriginesDEchauffement), LongueurMaximaleDeChaine);
            return e;
        }

        // L'abandon se rapporte À L'ÉTAPE où le joueur s'est trouvé pris : c'est elle qui dit si le tutoriel est trop long ou trop dur.
        public static UI2EvenementTelemetrie WarmupAbandoned(string etape, int rang, double secondes)
        {
            // The abandoned step is normalized the same way as in WarmupStep. The duration is
            // rounded but not clamped.
            var e = Neuf(TypeWarmupAbandoned);
            TexteObligatoire(e, "step_id", NormaliserEnum(etape, EtapesDEchauffement), LongueurMaximaleDeChaine);
            Nombre(e, "step", rang);
            Nombre(e, "duration_seconds", System.Math.Round(secondes, 1));
            return e;
        }

        /// <summary>
        /// The step is added only when positive, so 0 means no step.
        /// </summary>
        private static UI2EvenementTelemetrie Tutoriel(string type, int etape)
        {
            var e = Neuf(type);
            if (etape > 0)
            {
                Nombre(e, "step", etape);
            }

            return e;
        }
    }
}
