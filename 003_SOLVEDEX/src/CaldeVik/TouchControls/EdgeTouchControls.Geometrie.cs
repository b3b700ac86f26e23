using System;
using System.Text;
using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Une réponse tactile standard : appuyer soigne, quittement exécute (IAppuiCourt).</summary>
    public sealed class AppuiCourtTactile
    {
        /// <summary>
        /// Measured in unscaled seconds, and counted only from the frame after the transition
        /// frame.
        /// </summary>
        public const float SeuilSecondes = 0.10f;

        bool _enCours;               // appui engagé
        bool _luParLaCompat;         // premier passage = appui de transition, pas encore tenu
        float _tenu;                 // secondes tenu AVANT la frame courante
        bool _franchi;               // seuil atteint (durable)

        public bool EnCours => _enCours;

        /// <summary>
        /// `doigtPose` = le doigt est sur le bouton cette frame. Renvoie l'état à remonter :
        /// `true` tant que ça dure.
        /// Première frame de l'interaction = appui de transition : matérialisé, pas compté
        /// comme tenu. Ensuite chaque frame ajoute `dtNonScale` ; à `SeuilSecondes` l'action
        /// est franchie. Levé après le seuil = un appui lu : l'état tombe en un seul passage.
        /// Levé avant le seuil = rétracté : l'état reste vrai le temps du passage restant, puis
        /// tombe. La rétraction produit toujours au moins un passage faux : jamais deux vrais
        /// de suite.
        /// </summary>
        public bool Avancer(bool doigtPose, float dtNonScale)
        {
            // Idle: a finger down starts the interaction. This first call returns true without
            // counting any time.
            if (!_enCours)
            {
                if (!doigtPose)
                    return false;
                _enCours = true;
                _luParLaCompat = false;
                _tenu = 0f;
                _franchi = false;
                return true;
            }

            // The second call only marks the transition frame as seen and restarts the counter.
            // Time adds up from the third call on, so at 60 fps the threshold is reached after
            // about six more frames.
            if (!_luParLaCompat)
            {
                _luParLaCompat = true;
                _tenu = 0f;
            }
            else
                _tenu += dtNonScale;

            // Read before the update, so the call that crosses the threshold still returns true
            // even after a lift. The state drops on the following call.
            bool etaitFranchi = _franchi;
            if (_tenu >= SeuilSecondes)
                _franchi = true;

            // True while the finger is down, or while the threshold had not been crossed before
            // this call. A release before the threshold keeps reporting true until the threshold
            // time has passed.
            if (doigtPose || !etaitFranchi)
                return true;

            // The only place the interaction ends. The next call with a finger down starts a new
            // one.
            _enCours = false;
            return false;
        }

        /// <summary>Interruption brutale : plus d'interaction en cours, sans passage faux.</summary>
        public void Annuler()
        {
            // Returns to idle directly; no false frame is produced for the caller.
            _enCours = _luParLaCompat = _franchi = false;
            _tenu = 0f;
        }
    }

    /// <summary>Réglages tactiles dérivés des préférences. Plus petit que Prefs (déposé dans Core).</summary>
    public struct ReglagesTactiles
    {
        public float Taille;     // 0,7 .. 1,3 — le coin ne bouge pas, l'objet grossit
        public float Opacite;    // 0,2 .. 1 — repos seulement ; pressé = toujours plein
        public bool  Gaucher;    // symétrie horizontale
        /// <summary>Offset libre par place, même ordre que DefaultLayout (mm). Null = offset nul.</summary>
        public Vector2[] DecalagesMm;

        /// <summary>
        /// Identity settings: size and opacity 1, no mirror, all offsets zero.
        /// </summary>
        public static ReglagesTactiles Neutres =>
            new ReglagesTactiles { Taille = 1f, Opacite = 1f, Gaucher = false, DecalagesMm = null };

        /// <summary>
        /// A missing array or an index outside it gives a zero offset, so a short saved array
        /// leaves the remaining places at their defaults.
        /// </summary>
        public Vector2 Decalage(int index)
            => (DecalagesMm == null || index < 0 || index >= DecalagesMm.Length) ? Vector2.zero : DecalagesMm[index];
    }

    /// <summary>
    /// Effectif = gabarit × réglages, bornage sur la zone sûre, distinction tactile/visuelle après
    /// bornage, symétrie fixe du stick, chevauchement vérifié. Pure, sans état, testée.
    /// </summary>
    public static class DispositionTactile
    {
        public const float TailleMinimale  = 0.7f;
        public const float TailleMaximale  = 1.3f;
        public const float OpaciteMinimale = 0.2f;
        public const float OpaciteMaximale = 1f;
        /// <summary>Plancher PHYSIQUE mm réels (taille 1 = 1:1, débordement validé) : nuit comprise.</summary>
        public const float ToucherMinimalPhysiqueMm = 9f;
        /// <summary>Plancher d'affichage PHYSIQUE mm réels — explicabilité, signifiance nocturne.</summary>
        public const float DessinMinimalPhysiqueMm = 6f;
        /// <summary>Écart mini entre contours de cercles tactiles — explicabilité tactile.</summary>
        public const float EcartMinimalMm = 2f;

        /// <summary>
        /// NaN, zero or negative falls back to 1, not to the minimum. For example, 2 gives 1.3, 0.5
        /// gives 0.7, and -1 gives 1.
        /// </summary>
        public static float BornerLaTaille(float t) => float.IsNaN(t) || t <= 0f ? 1f : Mathf.Clamp(t, TailleMinimale, TailleMaximale);
        /// <summary>
        /// Same rule as size: 0.1 gives 0.2, and NaN or 0 gives 1.
        /// </summary>
        public static float BornerLOpacite(float o) => float.IsNaN(o) || o <= 0f ? 1f : Mathf.Clamp(o, OpaciteMinimale, OpaciteMaximale);

        /// <summary>Symétrie horizontale autour du centre de l'image — source unique (remplace Miroir privé).</summary>
        public static EmplacementTactile Miroir(EmplacementTactile e) =>
            new EmplacementTactile(new Vector2(1f - e.Ancre.x, e.Ancre.y),
                new Vector2(-e.CentreMm.x, e.CentreMm.y), e.DiametreMm, e.ToucherMm);

        /// <summary>Gabarit × réglages, symétrie fixe par ancre, bornage sur la zone sûre.</summary>
        public static EmplacementTactile Effectif(EmplacementTactile gabarit, Vector2 decalageMm, ReglagesTactiles r,
            float echelleDuGabarit, Vector2 zoneSureMm)
        {
            // A non-positive scale is treated as 1 so the physical floors below never divide by
            // zero.
            float f = echelleDuGabarit > 0f ? echelleDuGabarit : 1f;
            // La symétrie (axe vertical) concerne les places du bas — les spécifications les
            // décrivent toujours en miroir. Celles du haut restent fixes ; et la taille de
            // réglage aussi : le stick garde son empreinte de base, et les places ajustées
            // sur son emprise valent partout, gaucher ou pas.
            float t = TailleDe(gabarit, r);
            // The drawn floor is 6 physical mm turned into template mm. With f = 2, the drawn
            // diameter is at least 3 template mm.
            float d = Mathf.Max(gabarit.DiametreMm * t, DessinMinimalPhysiqueMm / f);
            // Touch diameter is at least 9 physical mm and never smaller than the drawn diameter.
            var e = new EmplacementTactile(
                gabarit.Ancre,
                CentreParDefaut(gabarit, r, f) + decalageMm,
                d,
                Mathf.Max(gabarit.ToucherMm * t, ToucherMinimalPhysiqueMm / f, d));
            // Mirroring after adding the offset flips the offset too. Deplacer negates x back, so
            // stored offsets stay in the unmirrored frame.
            if (r.Gaucher) e = Miroir(e);
            // Clamped last, so mirrored and offset positions still fit inside the safe zone.
            return Borner(e, zoneSureMm);
        }

        /// <summary>Le décalage compté depuis SA place au repos : 0 = simple déplacement.</summary>
        public static Vector2 CentreParDefaut(EmplacementTactile gabarit, ReglagesTactiles r, float echelleDuGabarit = 1f)
            => gabarit.CentreMm * EchelleDesPlaces(gabarit, r, echelleDuGabarit);

        /// <summary>
        /// Facteur des places du haut : la taille de réglage et, sur un moniteur aux boutons
        /// plus petits encore que ceux du gabarit (plus de 90 ppi), le facteur qui amène ces
        /// boutons aux signifiants nocturnes du gabarit — sans quoi l'ancrage du bord casserait
        /// le placement parité, qui vérifie l'image seule.
        /// </summary>
        public static float EchelleDesPlaces(EmplacementTactile gabarit, ReglagesTactiles r, float echelleDuGabarit)
        {
            float t = TailleDe(gabarit, r);
            // Top places ignore the size setting but are enlarged until the touch reaches 9
            // physical mm. With ToucherMm 10 and scale 0.5, the factor becomes 9 / 0.5 / 10 = 1.8.
            if (gabarit.Ancre.y >= 0.5f && gabarit.ToucherMm > 0f && echelleDuGabarit > 0f)
                t = Mathf.Max(t, ToucherMinimalPhysiqueMm / echelleDuGabarit / gabarit.ToucherMm);
            return t;
        }

        /// <summary>Taille de réglage appliquée à ce gabarit : aux places du haut, jamais.</summary>
        public static float TailleDe(EmplacementTactile gabarit, ReglagesTactiles r)
            => gabarit.Ancre.y >= 0.5f ? 1f : BornerLaTaille(r.Taille);

        /// <summary>
        /// Borne à l'intérieur du rectangle SÛR le CENTRE DE TOUCHER, le diamètre sans rien
        /// modifier. Borne RÉDUITE de la moitié du toucher : sans ça, un gabarit plus large
        /// que la zone sûre reste débordé d'un côté par la seule borne stricte.
        /// </summary>
        public static EmplacementTactile Borner(EmplacementTactile e, Vector2 zoneSureMm)
        {
            // A zero or negative safe zone leaves the place unchanged.
            if (zoneSureMm.x <= 0f || zoneSureMm.y <= 0f) return e;     // zone non fixée (tests)
            float demi = e.ToucherMm * 0.5f;
            Vector2 abs = Absolu(e, zoneSureMm);
            // The touch circle must fit entirely. In a 100 mm zone with a 20 mm touch, x is
            // clamped to 10..90. If the zone is narrower than the touch, the centre goes to the
            // middle so the clamp bounds never invert.
            abs.x = zoneSureMm.x >= 2f * demi ? Mathf.Clamp(abs.x, demi, zoneSureMm.x - demi) : zoneSureMm.x * 0.5f;
            abs.y = zoneSureMm.y >= 2f * demi ? Mathf.Clamp(abs.y, demi, zoneSureMm.y - demi) : zoneSureMm.y * 0.5f;
            // Converted back to an anchor-relative centre; both diameters are kept.
            return new EmplacementTactile(e.Ancre, abs - Vector2.Scale(e.Ancre, zoneSureMm), e.DiametreMm, e.ToucherMm);
        }

        /// <summary>Position absolue du centre de toucher d'un emplacement, zone sûre fournie.</summary>
        public static Vector2 Absolu(EmplacementTactile e, Vector2 zoneSureMm) => Vector2.Scale(e.Ancre, zoneSureMm) + e.CentreMm;

        /// <summary>
        /// Disposition effective des huit places, HUD exclu. Si deux toucher se chevauchent, on
        /// annule les décalages libres des deux — la place reprend son défaut — et on recompte.
        /// </summary>
        public static EmplacementTactile[] Disposition(ReglagesTactiles r, float echelleDuGabarit, Vector2 zoneSureMm)
        {
            // Offsets are indexed in the same order as this template.
            EmplacementTactile[] gabarit = MiseEnPageTactile.Tous();
            var dispo = new EmplacementTactile[gabarit.Length];
            for (int i = 0; i < gabarit.Length; i++) dispo[i] = Effectif(gabarit[i], r.Decalage(i), r, echelleDuGabarit, zoneSureMm);
            var annules = new bool[gabarit.Length];
            // Each pass resets one place that is never picked again, so the template length bounds
            // the number of passes.
            for (int garde = 0; garde < gabarit.Length; garde++)       // borné : au plus 8 annulations
            {
                int coupable = -1;
                // Only places with a non-zero offset can be reset. The first overlapping one in
                // index order is chosen.
                for (int i = 0; i < gabarit.Length && coupable < 0; i++)
                    if (!annules[i] && r.Decalage(i) != Vector2.zero && Chevauche(dispo, i, zoneSureMm))
                        coupable = i;
                if (coupable < 0) break;
                annules[coupable] = true;
                // Rebuilt at its default position. The loop checks again, because the reset place
                // may still overlap.
                dispo[coupable] = Effectif(gabarit[coupable], Vector2.zero, r, echelleDuGabarit, zoneSureMm);
            }
            return dispo;
        }

        /// <summary>
        /// Chevauchement des contours de toucher, marge 2 mm. `actifs` : places de la disposition
        /// en cours — celles cachées ne comptent pas (un HUD hors de son chemin ne gêne personne).
        /// </summary>
        public static bool Chevauche(EmplacementTactile[] disposition, int index, Vector2 zoneSureMm, bool[] actifs = null)
        {
            Vector2 a = Absolu(disposition[index], zoneSureMm);
            for (int j = 0; j < disposition.Length; j++)
            {
                if (j == index) continue;
                // Places beyond the end of `actifs` count as active.
                if (actifs != null && j < actifs.Length && !actifs[j]) continue;
                Vector2 b = Absolu(disposition[j], zoneSureMm);
                // Sum of both touch radii plus the 2 mm gap. With touches of 12 and 10 mm, centres
                // must be at least 13 mm apart.
                float seuil = (disposition[index].ToucherMm + disposition[j].ToucherMm) * 0.5f + EcartMinimalMm;
                // Squared distances avoid a square root. The 1e-4 margin keeps a pair sitting
                // exactly at the threshold from counting as overlapping.
                if ((a - b).sqrMagnitude < seuil * seuil - 1e-4f) return true;
            }
            return false;
        }

        /// <summary>
        /// Bouge UNE place : un déplacement de finger ne touche jamais les autres. Refusé
        /// (false) si ça crée un chevauchement ; tous les décalages reviennent à lui-même.
        /// </summary>
        public static ReglagesTactiles Deplacer(ReglagesTactiles r, int index, Vector2 centreAbsoluMm,
            float echelleDuGabarit, Vector2 zoneSureMm, out bool accepte, bool[] actifs = null)
        {
            EmplacementTactile[] gabarit = MiseEnPageTactile.Tous();
            accepte = false;
            // An invalid index returns the settings unchanged with accepte false.
            if (index < 0 || index >= gabarit.Length) return r;
            // Tested against the layout as displayed, including offsets already reset for overlap.
            EmplacementTactile[] dispo = Disposition(r, echelleDuGabarit, zoneSureMm);   // mêmes annulations qu'à l'écran
            EmplacementTactile e = dispo[index];
            // The requested point is clamped before the test, so the stored offset reflects the
            // clamped spot, not the raw finger position.
            EmplacementTactile test = Borner(new EmplacementTactile(e.Ancre, centreAbsoluMm - Vector2.Scale(e.Ancre, zoneSureMm), e.DiametreMm, e.ToucherMm), zoneSureMm);
            dispo[index] = test;
            // On refusal, the original settings are returned untouched.
            if (Chevauche(dispo, index, zoneSureMm, actifs)) return r;
            // Undoes the left-handed mirror so the stored offset is in the unmirrored frame.
            Vector2 nouveau = r.Gaucher ? new Vector2(-test.CentreMm.x, test.CentreMm.y) : test.CentreMm;
            var s = r;
            // A new array is needed because copying the struct shares the array reference. Writing
            // into it would also change the caller's `r`.
            s.DecalagesMm = new Vector2[gabarit.Length];
            for (int i = 0; i < gabarit.Length; i++) s.DecalagesMm[i] = r.Decalage(i);
            // Measured from the place's default centre, so a zero offset means the default
            // position.
            s.DecalagesMm[index] = nouveau - CentreParDefaut(gabarit[index], r, echelleDuGabarit);
            accepte = true;
            return s;
        }

        /// <summary>Format du réglage des places : "x;y|x;y|..." — mm signées, une par place. Vide = aucun décalage (défauts).</summary>
        public static string EcrireLesDecalages(Vector2[] decalages)
        {
            // Null gives the same empty text as all-zero offsets.
            if (decalages == null) return string.Empty;
            var sb = new StringBuilder();
            bool algoSignificatif = false;
            for (int i = 0; i < decalages.Length; i++)
            {
                if (i > 0) sb.Append('|');
                var d = decalages[i];
                algoSignificatif |= d.sqrMagnitude > 1e-4f;
                // Invariant culture, one decimal at most, so the separator is always '.'. For
                // example, (12.34, -3) is written as "12.3;-3".
                sb.Append(d.x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append(';').Append(d.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
            // If every offset is shorter than 0.01 mm, nothing is written; reading empty text
            // gives null.
            return algoSignificatif ? sb.ToString() : string.Empty;
        }

        /// <summary>Lit le format écrit par EcrireLesDecalages. Refuse silencieusement tout ce qui est filtré, garde les défauts.</summary>
        public static Vector2[] LireLesDecalages(string texte)
        {
            // Null or empty text means no offsets.
            if (string.IsNullOrEmpty(texte)) return null;
            var parts = texte.Split('|');
            // Always the template length. Extra parts are ignored, and missing or rejected entries
            // stay zero.
            var r = new Vector2[MiseEnPageTactile.Tous().Length];
            for (int i = 0; i < parts.Length && i < r.Length; i++)
            {
                var v = parts[i].Split(';');
                // NaN is rejected, and so is any value of 1000 mm or more in magnitude, which
                // includes infinities.
                if (v.Length == 2
                    && float.TryParse(v[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(v[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)
                    && !float.IsNaN(x) && !float.IsNaN(y) && Mathf.Abs(x) < 1000f && Mathf.Abs(y) < 1000f)
                    r[i] = new Vector2(x, y);
            }
            return r;
        }
    }

    /// <summary>
    /// La mécanique visuelle des boutons : appui, rappel, recharge, éclair. Pure et testée :
    /// temps injecté, aucune scène. Easing = valeurs canoniques PFA2, nombres bruts seulement.
    /// </summary>
    public sealed class EtatVisuelTactile
    {
        const float Epsilon = 1e-4f;
        public const float RappelPlein = 1.4f;   // mm/frame : en dessous, la pastille se met au centre

        // Appuis lissés (époque ascendante, retrait plus lent — règle repo_mktimer).
        float _appuiLancer, _appuiDash, _appuiMelee, _appuiPause, _appuiEmote;
        // Fronts, pour dater les éclairs.
        bool _lancerAvant, _dashAvant, _meleeAvant;
        bool _dashIndispoAvant, _meleeIndispoAvant;
        float _dashEcoule, _meleeValeur = -1f, _meleeFigeeDepuis;
        float _eclairDash = -1f, _eclairMelee = -1f;
        Color _jaugeCouleur = SOLVEDEX.UI2.UI2Clair.Tactile.ChargeDebut;
        // Le lancer : jugé immédiat (verre dépoli, charge montante, cible qui s'éclaire).
        // 0 = disposition + emote (la forme pleine) · 1 = les trois icônes (la disposition
        // qu'on n'aperçoit jamais : pas de séjour).
        float _verre;
        float _lancerTenuDepuis, _pleineDepuis;
        bool _pleineAvant;
        // Le stick : chevron qui devient la flèche.
        float _stickTenue, _chevronAngle;
        bool _chevronPose;

        float _temps;

        public VueTactile Avancer(in SignauxTactiles s, float dt, SOLVEDEX.UI2.UI2Motion.Regime regime)
        {
            // A negative dt is treated as zero so the smoothing never runs backwards.
            dt = Mathf.Max(0f, dt); _temps += dt;
            bool complet = regime == SOLVEDEX.UI2.UI2Motion.Regime.Complet;
            var v = new VueTactile();

            // Le joueur comptés pas connus = en combat. Sa charge oblige : elle peut sortir en
            // retard (le visuel n'est pas garanti) mais elle n'oublie jamais.
            bool sansDisque = s.JoueurConnu && s.Disques <= 0;
            _verre = Approcher(_verre, sansDisque, dt, 0.12f, 0.12f, regime);

            // Linear: rises in 0.06 s and falls in 0.14 s.
            _appuiLancer = Approcher(_appuiLancer, s.LancerTenu, dt, 0.06f, 0.14f, regime);
            _lancerTenuDepuis = s.LancerTenu ? _lancerTenuDepuis + dt : 0f;
            float jauge; Color couleur;
            if (sansDisque)
            {
                // With no disc, the gauge shows the recall instead of the charge. For example,
                // Rappel 0.7 gives 0.5.
                jauge = s.LancerTenu ? Mathf.Clamp01(s.Rappel / RappelPlein) : 0f;
                couleur = SOLVEDEX.UI2.UI2Clair.Tactile.Rappel;
            }
            else
            {
                jauge = ChargeAffichee(s, _lancerTenuDepuis);
                couleur = CouleurDeCharge(jauge);
            }
            // Desactive snaps the colour; otherwise it eases exponentially over about 0.12 s.
            _jaugeCouleur = regime == SOLVEDEX.UI2.UI2Motion.Regime.Desactive ? couleur : Color.Lerp(_jaugeCouleur, couleur, Taux(dt, 0.12f));
            bool pleine = !sansDisque && s.LancerTenu && jauge >= 0.999f;
            // ChargePleine fires only on the rising edge, and the pulse timer restarts with it.
            if (pleine && !_pleineAvant) { v.Evenements |= EvenementsTactiles.ChargePleine; _pleineDepuis = 0f; }
            _pleineDepuis = pleine ? _pleineDepuis + dt : 0f;
            _pleineAvant = pleine;
            v.Lancer = new VueLancer
            {
                SansDisque = sansDisque, Verre = _verre, Jauge = jauge, JaugeCouleur = _jaugeCouleur,
                // Rythme signalétique posé : 0,9 s, jusqu'à 0,55 — touche pour respirer.
                Pulsation = !pleine ? 0f : complet
                    ? 0.55f * (0.5f + 0.5f * Mathf.Sin(_pleineDepuis * Mathf.PI * 2f / 0.9f)) : 0.55f,
                Etincelles = pleine && complet ? Mathf.Repeat(_pleineDepuis / 0.45f, 1f) : -1f,
                PointeurVisible = s.LancerTenu && s.ViseeExplicite && !sansDisque && s.ViseeDirection.sqrMagnitude > Epsilon,
                PointeurAngle = s.LancerTenu && s.ViseeExplicite && !sansDisque && s.ViseeDirection.sqrMagnitude > Epsilon ? AngleDe(s.ViseeDirection) : 0f,
                Pastille = s.LancerTenu ? s.PastilleLancer : Vector2.zero,
            };
            v.Lancer.Bouton = Bouton(_appuiLancer, false, 0f, false, 0f, complet, s.Nuit);
            // With no glass (value 0), the throw button is fully opaque. As the glass reaches 1,
            // the button's own opacity applies.
            v.Lancer.Bouton.Opacite = Mathf.Lerp(1f, v.Lancer.Bouton.Opacite, _verre);
            if (s.LancerTenu && !_lancerAvant) v.Evenements |= EvenementsTactiles.AppuiLancer;
            _lancerAvant = s.LancerTenu;

            // Le dash sort de sa recharge : signal immédiat si tu le visais, sinon quand tu regardes.
            // L'état VUS compte autant que le front de l'état réel : s'il vient de sortir de l'ombre,
            // l'éclair part quand tu le regardes.
            bool indispo = s.JoueurConnu && !s.DashPret;
            // Counts time since the dash became unavailable, and resets as soon as it is ready.
            _dashEcoule = indispo ? _dashEcoule + dt : 0f;
            // Unavailability is shown only during its first 2 s.
            bool dashIndispoVu = indispo && _dashEcoule <= 2f;
            // The flash fires only when the shown state ends because the dash is ready. If the 2 s
            // window closes first, no flash follows later.
            if (!dashIndispoVu && _dashIndispoAvant && s.JoueurConnu && s.DashPret)
                _eclairDash = regime == SOLVEDEX.UI2.UI2Motion.Regime.Desactive ? -1f : 0f;
            _dashIndispoAvant = dashIndispoVu;
            _appuiDash = Approcher(_appuiDash, s.DashTenu, dt, 0.06f, 0.14f, regime);
            // Recharge : fraction de progrès au-delà des 5 % de réserve (l'arc ne s'affiche
            // jamais complet — décision). `Recharge` = ce qu'il faudra encore : 1 au départ, 0 au bout.
            float rechargeDash = dashIndispoVu ? Mathf.Min(0.95f, _dashEcoule / 0.55f) : 0f;
            // The arc fills over 0.55 s, capped at 0.95. At 0.275 s it shows 0.5.
            v.Dash = Bouton(_appuiDash, dashIndispoVu, rechargeDash, _eclairDash >= 0f, _eclairDash, complet, s.Nuit);
            // Advanced after being read, so the first flash frame shows 0.
            _eclairDash = AvancerLEclair(_eclairDash, dt, regime);
            // No press event while unavailability is shown.
            if (s.DashTenu && !_dashAvant && !dashIndispoVu) v.Evenements |= EvenementsTactiles.AppuiDash;
            _dashAvant = s.DashTenu;

            // Mêlée : remplissage-charge, sens inversé du dash — rechargée : l'arc évide (1 = vide, 0 = plein).
            // Indispo = figée > 2 s ET rechargée. `_meleeIndispoAvant` sort de l'ombre au reverst.
            float meleeRest = s.JoueurConnu ? Mathf.Clamp01(s.MeleeRestante) : 0f;
            // The frozen timer runs only while the remaining value stays unchanged and above
            // 0.001. Any change restarts it.
            _meleeFigeeDepuis = meleeRest > 0.001f && Mathf.Abs(meleeRest - _meleeValeur) < Epsilon
                ? _meleeFigeeDepuis + dt : 0f;
            // Starts at -1, so the first frame never counts as frozen.
            _meleeValeur = meleeRest;
            bool meleeIndispoVu = meleeRest > 0.001f && _meleeFigeeDepuis <= 2f;
            // The flash fires only when the remaining value has reached zero.
            if (!meleeIndispoVu && _meleeIndispoAvant && s.JoueurConnu
                && meleeRest <= 0.001f)     // rechargée
                _eclairMelee = regime == SOLVEDEX.UI2.UI2Motion.Regime.Desactive ? -1f : 0f;
            _meleeIndispoAvant = meleeIndispoVu;
            _appuiMelee = Approcher(_appuiMelee, s.MeleeTenu, dt, 0.06f, 0.14f, regime);
            // Arc equals 1 minus the remainder: 0.25 remaining shows 0.75.
            v.Melee = Bouton(_appuiMelee, meleeIndispoVu, meleeIndispoVu ? 1f - meleeRest : 0f,
                _eclairMelee >= 0f, _eclairMelee, complet, s.Nuit);
            v.MeleePointeurVisible = s.MeleeTenu && s.MeleeViseeExplicite && s.MeleeViseeDirection.sqrMagnitude > Epsilon;
            v.MeleePointeurAngle = v.MeleePointeurVisible ? AngleDe(s.MeleeViseeDirection) : 0f;
            v.MeleePastille = s.MeleeTenu ? s.PastilleMelee : Vector2.zero;
            _eclairMelee = AvancerLEclair(_eclairMelee, dt, regime);
            if (s.MeleeTenu && !_meleeAvant && !meleeIndispoVu) v.Evenements |= EvenementsTactiles.AppuiMelee;
            _meleeAvant = s.MeleeTenu;

            _appuiPause = Approcher(_appuiPause, s.PauseTenue, dt, 0.06f, 0.14f, regime);
            v.Pause = Bouton(_appuiPause, false, 0f, false, 0f, complet, s.Nuit);
            // An emote press counts only while the emote is visible.
            bool emoting = s.EmoteVisible && s.EmoteTenue;
            _appuiEmote = Approcher(_appuiEmote, emoting, dt, 0.06f, 0.14f, regime);
            v.Emote = Bouton(_appuiEmote, false, 0f, false, 0f, complet, s.Nuit);
            v.EmoteVisible = s.EmoteVisible;

            _stickTenue = Approcher(_stickTenue, s.StickTenu, dt, 0.10f, 0.10f, regime);
            // The chevron needs a deflection above 0.25.
            bool chevron = s.StickTenu && s.StickValeur.magnitude > 0.25f;
            if (chevron)
            {
                // The first frame of a hold, or Desactive, snaps to the target. Otherwise
                // LerpAngle takes the shortest way round.
                float cible = AngleDe(s.StickValeur);
                // lerp d'angle circulaire borné (règle repo_mktimer)
                _chevronAngle = !_chevronPose || regime == SOLVEDEX.UI2.UI2Motion.Regime.Desactive ? cible
                    : Mathf.LerpAngle(_chevronAngle * Mathf.Rad2Deg, cible * Mathf.Rad2Deg, Taux(dt, 0.033333335f)) * Mathf.Deg2Rad;
                _chevronPose = true;
            }
            else if (!s.StickTenu) _chevronPose = false;
            v.Stick = new VueStick
            {
                Tenue = _stickTenue,
                ChevronVisible = chevron,
                ChevronAngle = Mathf.Repeat(_chevronAngle, Mathf.PI * 2f),
                Nuit = s.Nuit,
            };
            return v;
        }

        /// <summary>Interruption : toutes les mécaniques retombent à zéro d'un coup (kernel).</summary>
        public void Annuler()
        {
            // Glass, gauge colour and chevron angle are kept. The chevron still snaps on the next
            // hold because _chevronPose is cleared.
            _appuiLancer = _appuiDash = _appuiMelee = _appuiPause = _appuiEmote = 0f;
            _lancerAvant = _dashAvant = _meleeAvant = false;
            _eclairDash = _eclairMelee = -1f;
            _dashEcoule = 0f; _dashIndispoAvant = _meleeIndispoAvant = false;
            _meleeValeur = -1f; _meleeFigeeDepuis = 0f;
            _lancerTenuDepuis = 0f; _pleineAvant = false; _pleineDepuis = 0f;
            _stickTenue = 0f; _chevronPose = false;
        }

        /// <summary>
        /// Signal IMMÉDIAT du verre dépoli et de la charge montante : ces deux réponses SONT
        /// l'interaction (ressources-act-V2-NOUVELLE-CHARGE §Déviation), si bien que rien ne
        /// leur attend. Le réel dépasse le local : le JEU charge plus vite que le visuel. En deçà,
        /// le local prime — « jamais visible à 0 tant que le joueur tient » = la tolérance qui
        /// sert les versions auto-vise (versions-mobile-phone-tablette §Jugement).
        /// </summary>
        public static float ChargeAffichee(in SignauxTactiles s, float tenuDepuis)
        {
            // Not held gives 0, whatever the game reports.
            if (!s.LancerTenu) return 0f;
            float locale = ChargeLocale(tenuDepuis, s.ChargeDebut, s.ChargeDuree);
            // Joueur inconnu (cas dégradé) : la décharge reste montrée — mentir non,
            // célébrer sur du doute non plus.
            if (!s.JoueurConnu) return locale;
            // When Vise is set, the game's charge is shown if it is ahead; the display never goes
            // below the local curve.
            if (s.Vise) return Mathf.Max(Mathf.Clamp01(s.Charge), locale);
            // Otherwise the local curve shows only for the first 0.35 s, then drops to 0.
            return tenuDepuis <= 0.35f ? locale : 0f;      // en visée pure le local « aplatit »
        }

        /// <summary>Charge montante locale = exactement la courbe du kernel : durée de réglage du lancer (réglage Maître).</summary>
        public static float ChargeLocale(float tenuDepuis, float debut, float duree)
        {
            // Defaults are a 0.1 s start and a 0.9 s duration. Held 0.55 s gives 0.5 before
            // easing.
            float d = debut > 0f ? debut : 0.1f, dur = duree > Epsilon ? duree : 0.9f;
            return Mathf.Clamp01(Easing.EaseIn(Mathf.Clamp01((tenuDepuis - d) / dur)));
        }

        /// <summary>Pastel → corail, montée en courbe quadratatique de la charge.</summary>
        public static Color CouleurDeCharge(float charge)
        {
            // Squared: half charge moves the colour only a quarter of the way.
            float t = Mathf.Clamp01(charge); return Color.Lerp(SOLVEDEX.UI2.UI2Clair.Tactile.ChargeDebut, SOLVEDEX.UI2.UI2Clair.Tactile.ChargeFin, t * t);
        }

        /// <summary>Angle écran d'une direction, radians (haut = 0, droite = π/2).</summary>
        public static float AngleDe(Vector2 direction)
            => Mathf.Repeat(Mathf.Atan2(direction.x, direction.y), Mathf.PI * 2f);

        /// <summary>Lissage borné à l'indépendant du framerate. Désactivé ou durées nulles = valeur atteinte à la frame.</summary>
        public static float Approcher(float valeur, bool versUn, float dt, float monter, float descendre, SOLVEDEX.UI2.UI2Motion.Regime regime)
        {
            // Desactive jumps straight to 0 or 1.
            if (regime == SOLVEDEX.UI2.UI2Motion.Regime.Desactive) return versUn ? 1f : 0f;
            float duree = versUn ? monter : descendre;
            // Linear step of dt over the duration. A 0.06 s rise at 60 fps moves about 0.28 per
            // frame.
            float f = duree > Epsilon ? dt / duree : 1f;
            return Mathf.Clamp01(valeur + (versUn ? f : -f));
        }

        /// <summary>Taux d'avancement borné à l'indépendant du framerate (règle repo_mktimer).</summary>
        static float Taux(float dt, float duree) => duree > Epsilon ? 1f - Mathf.Exp(-dt / duree * 3f) : 1f;

        static VueBouton Bouton(float appui, bool indisponible, float recharge, bool eclairActif, float eclair, bool complet, bool nuit)
        {
            // With a press of 0.5, p is 0.75 and the scale is 0.955.
            float p = 1f - (1f - appui) * (1f - appui);          // easing sortie quadratique d'entrée
            return new VueBouton
            {
                Appui = appui,
                Echelle = complet ? Mathf.Lerp(1f, 0.94f, p) : 1f,
                Opacite = indisponible ? (nuit ? 0.36f : 0.22f) : Mathf.Lerp(nuit ? 0.58f : 0.36f, 0.86f, appui),
                Lueur = indisponible ? 0f : appui,
                Indisponible = indisponible,
                Recharge = Mathf.Clamp01(recharge),
                EclairActif = eclairActif,
                Eclair = eclairActif ? Mathf.Clamp01(eclair) : 0f,
                EclairEchelle = eclairActif && complet ? Mathf.Lerp(1f, 1.3f, Mathf.Clamp01(eclair)) : 1f,
            };
        }

        static float AvancerLEclair(float eclair, float dt, SOLVEDEX.UI2.UI2Motion.Regime regime)
        {
            // Negative means no flash; it stays at -1.
            if (eclair < 0f) return -1f;
            // 0,28 s, courbe ease-out quadratique posée par l'appelant (transferts-de-savoir-faire-solvedex §4).
            float suivant = eclair + dt / 0.28f;
            // Ends after 0.28 s and returns to -1.
            return suivant >= 1f ? -1f : suivant;
        }
    }
}
