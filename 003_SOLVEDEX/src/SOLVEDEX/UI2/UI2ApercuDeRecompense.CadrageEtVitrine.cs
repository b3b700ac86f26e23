using DG.Tweening;
using static SOLVEDEX.UI2.UI2Clair.CollectionRecompenses;
using SOLVEDEX.Recompenses;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2ApercuDeRecompense : MonoBehaviour
    {
        /// <summary>
        /// Runs only outside play mode. Each non-null body follower is driven once, in array order,
        /// so the limbs line up with the body without an Animator update.
        /// </summary>
        void SuivreLesExtremitesHorsPlay()
        {
            for (int i = 0; i < suiveursDuCorps.Length; i++)
                if (suiveursDuCorps[i] != null) suiveursDuCorps[i].Drive();
        }

        // Fige ou relâche l'origine du contact sur le socle peint.
        void TenirLeSocle(bool tenu, Vector3 origine)
        {
            // The base is looked up once and then cached, even if none is found. socleCherche
            // stops a new hierarchy search on every call. A base that is already held is not
            // looked up again.
            if(tenu && socleTenu == null && stage!=null)
            {
                if(!socleCherche) { socleCherche=true; socle=stage.GetComponentInChildren<UI2SoclePeint>(true); }
                socleTenu=socle;
            }
            // Releasing when nothing is held does nothing. Holding when the stage has no painted
            // base also does nothing.
            if(socleTenu==null) return;
            socleTenu.origineFigee=tenu;
            socleTenu.origineDuContact=origine;
            // The reference is dropped only after the flag and origin are written, so the base is
            // left with origineFigee false.
            if(!tenu) socleTenu=null;
        }
        // Cadre la scène selon l'effet montré, à partir de la racine nominale du stage.
        float CadrageDeLaScene(float reculDeTable, out float decalageX)
        {
            // The dash state is reset on this path too. Without that, a failed framing would keep
            // the length and direction from the previous effect.
            decalageX=0f;
            if(stage==null || !stage.TryRacineNominale(out Vector2 recue, out float hauteurRecue) || hauteurRecue<=0f)
            { longueurDuDash=0f; courseCadree=false; sensDuDash=1f; return reculDeTable; }
            // The height passed on is the skull top times the received root height. Other callers
            // give feet and height straight to the public overload.
            return CadrageDeLaScene(kind,reculDeTable,recue,UI2CreatureSommet.SommetDuCrane*hauteurRecue,out decalageX);
        }

        // La même règle, les pieds et la hauteur donnés.
        public float CadrageDeLaScene(string famille, float reculDeTable, Vector2 pieds, float hauteur, out float decalageX)
        {
            // Every exit path leaves longueurDuDash, courseCadree and sensDuDash reset, so only a
            // dash that frames fully publishes a length.
            decalageX=0f; longueurDuDash=0f; courseCadree=false; sensDuDash=1f;
            bool dash=famille=="dash_trail", bomerang=famille=="boomerang";
            // Only dash_trail and boomerang are framed. Every other kind, a missing stage, zero
            // height, or no free interval at the mannequin's height returns the table recul
            // unchanged with a zero offset.
            if((!dash && !bomerang) || stage==null || hauteur<=0f
               || !IntervalleLibre(pieds.y,pieds.y+hauteur,out float gaucheLibre,out float droiteLibre))
                return reculDeTable;
            float largeurLibre=droiteLibre-gaucheLibre;
            if(!socleCherche){ socleCherche=true; socle=stage.GetComponentInChildren<UI2SoclePeint>(true); }
            float demi=0.5f*hauteur;
            // The half-width kept behind the feet is the largest of half the mannequin height and
            // half the base width. With no painted base, half the diorama floor width is used
            // instead, and that can be 0.
            float ducoping=Mathf.Max(demi,socle!=null?0.5f*socle.largeur:0.5f*LargeurDuSolDuDiorama());
            // Le boomerang : le disque et son envergure tiennent dans l'espace libre.
            if(bomerang)
            {
                // The disc is at least 0.96 times the height, and the span adds 2.3 heights for
                // the throw. With height 100 and ducoping 50: disc 96, span 326.
                float disque=Mathf.Max(ducoping,0.96f*hauteur),envergure=disque+2.3f*hauteur;
                // The recul never drops below 0.5 and never rises above the table recul, or 0.5 if
                // the table recul is smaller. With 326 free and table recul 1, recul = 1.
                float recule=Mathf.Clamp(largeurLibre/envergure,0.5f,Mathf.Max(0.5f,reculDeTable));
                float reste=Mathf.Max(0f,largeurLibre-envergure*recule);
                // A quarter of the leftover width goes to the left, so the throw has more room on
                // its right. With 0 leftover, the feet land at gaucheLibre + 96.
                decalageX=gaucheLibre+disque*recule+0.25f*reste-pieds.x;
                return recule;
            }
            // The run is 1.9 heights of dash plus the room behind the feet and half a body in
            // front. With height 100 and ducoping 50: 190 + 50 + 50 = 290.
            float course=1.9f*hauteur+ducoping+demi;
            float r=Mathf.Clamp(largeurLibre/course,0.5f,Mathf.Max(0.5f,reculDeTable));
            // The dash is cut to whatever width is left after the body margins. With 580 free and
            // r = 1: min(190, 580 - 100) = 190. It never goes negative.
            longueurDuDash=Mathf.Max(0f,Mathf.Min(1.9f*hauteur*r,largeurLibre-(ducoping+demi)*r));
            float marge=Mathf.Max(0f, largeurLibre-longueurDuDash-(ducoping+demi)*r);
            // The leftover width is split evenly on both sides. Continuing the example: margin
            // 290, feet at gaucheLibre + 50 + 145.
            float xSurScene=gaucheLibre+ducoping*r+0.5f*Mathf.Max(0f,marge);
            // courseCadree is true only when a positive dash length fits.
            decalageX=xSurScene-pieds.x; courseCadree=longueurDuDash>0f;
            return r;
        }
        // La longueur du dash vers le côté de l'espace libre le plus grand,
        // jamais au-delà de 1,9 fois la hauteur du mannequin.
        float LongueurDuDashSurPlace(Character m, out float sens)
        {
            sens=1f;
            if(m==null) return 0f;
            Vector3 lp=m.transform.localPosition;
            float hauteurMannequin = UI2CreatureSommet.SommetDuCrane * Mathf.Abs(m.transform.localScale.x);
            // A zero or mirrored-to-zero scale, or no free interval, gives length 0 with direction
            // +1.
            if(hauteurMannequin <= 0f || !IntervalleLibre(lp.y,lp.y+hauteurMannequin,out float gauche,out float droite))
                return 0f;
            float demi=0.5f*hauteurMannequin;
            // Each side leaves half a body height as clearance. A tie goes to the right.
            float versDroite=droite-lp.x-demi,versGauche=lp.x-gauche-demi;
            sens=versDroite>=versGauche?1f:-1f;
            // A side narrower than the clearance clamps to 0.
            return Mathf.Clamp(Mathf.Max(versDroite,versGauche),0f,1.9f*hauteurMannequin);
        }
        /// <summary>Longueur de ce dash, mesurée par le cadre au centre.</summary>
        public float LongueurDuDash => longueurDuDash;

        float LargeurDuSolDuDiorama()
        {
            // The search runs once per component, even when it finds nothing. dioramaCherche stays
            // set afterwards.
            if(!dioramaCherche && stage!=null)
            {
                dioramaCherche=true;
                // The walk goes up from the stage's parent and stops at the first UI2MenuBase, so
                // a diorama outside the current menu is never taken. Within each ancestor, the
                // first diorama whose vitrine is this stage wins.
                for(Transform n=stage.transform.parent;n!=null && dioramaDuSol==null;n=n.parent)
                {
                    var dioramas=n.GetComponentsInChildren<UI2DioramaDeVitrine>(true);
                    for(int i=0;i<dioramas.Length;i++)
                        if(dioramas[i].vitrine==stage) { dioramaDuSol=dioramas[i]; break; }
                    if(n.GetComponent<UI2MenuBase>()!=null) break;
                }
            }
            // With no matching diorama the width is 0. The caller then falls back to half the
            // mannequin height.
            return dioramaDuSol!=null ? dioramaDuSol.largeurDuSol : 0f;
        }

        bool IntervalleLibre(float bas,float haut,out float xMin,out float xMax)
        {
            xMin=xMax=0f;
            RectTransform f=FenetreDeDecoupe;
            // All x values are measured in the stage box's local space, so they compare directly
            // with the mannequin's local position.
            RectTransform boite=stage!=null?stage.Boite():null;
            // No window and no box means no free interval, and framing falls back to the table
            // recul.
            if(f==null || boite==null) return false;
            Rect r=f.rect;
            // L'espace à partager est l'encadrement de la fenêtre, reculé d'un peu
            // d'air pour que le mannequin ne touche pas ses bords.
            float marge=34f;
            Vector3 gaucheW=boite.InverseTransformPoint(f.TransformPoint(new Vector3(r.xMin,r.center.y,0f)));
            Vector3 droiteW=boite.InverseTransformPoint(f.TransformPoint(new Vector3(r.xMax,r.center.y,0f)));
            // Min and max are taken because the transform may flip the axis.
            xMin=Mathf.Min(gaucheW.x,droiteW.x)+marge; xMax=Mathf.Max(gaucheW.x,droiteW.x)-marge;
            // The side of each panel is judged against the centre of the unclipped window, and
            // that centre does not move as panels narrow the interval.
            float centre=0.5f*(xMin+xMax);
            for(int p=0;p<auDessus.Length;p++)
            {
                RectTransform h=auDessus[p];
                if(h==null || !h.gameObject.activeInHierarchy) continue;
                h.GetWorldCorners(coinsDUnEnTete);
                float g=float.MaxValue,dr=float.MinValue,b=float.MaxValue,hh=float.MinValue;
                for(int i=0;i<4;i++)
                {
                    Vector3 coin=boite.InverseTransformPoint(coinsDUnEnTete[i]);
                    g=Mathf.Min(g,coin.x); dr=Mathf.Max(dr,coin.x); b=Mathf.Min(b,coin.y); hh=Mathf.Max(hh,coin.y);
                }
                // Une pièce qui ne couvre pas la plage verticale du mannequin ne le borne pas.
                if(hh<bas || b>haut) continue;
                // Une bande presque de la largeur du panneau ne borne pas l'espace libre.
                if(dr-g>0.6f*(xMax-xMin)) continue;
                // A panel centred right of the middle pushes the right edge to 16 units short of
                // its left side. A panel left of the middle does the same for the left edge.
                if(0.5f*(g+dr)>=centre) xMax=Mathf.Min(xMax,g-16f);
                else xMin=Mathf.Max(xMin,dr+16f);
            }
            // False when the panels leave no positive width. The interval can therefore be empty
            // even when the window is not.
            return xMax>xMin;
        }

        // L'instant de l'effet : indiqué pour un spawn ou une victoire,
        // nul pour les autres kinds.
        public static float InstantDeLEffet(string k)
        {
            if (k == "spawn_effect")
                return 0.9333f;     // 56 images à 60
            if (k == "victory_effect")
                return 0.25f;
            return 0f;
        }
        // La période d'un retour, née du seul effet qu'il cadre, jamais sous 2,8 s.
        public static float PeriodeDUnPonctuel(string k,float duree)
        {
            // After the effect, the cycle keeps 0.9 s of rest for spawn and 0.5 s for the others.
            float casque=k=="spawn_effect"?0.9f:0.5f;
            float courseDuDisque=k=="victory_effect"?2.28f:0f;
            // A victory lasts at least the 2.28 s disc run. Spawn with a 1 s effect: 0.9333 + 1 +
            // 0.9 = 2.8333 s. Victory with a 1 s effect: 0.25 + 2.28 + 0.5 = 3.03 s. Short effects
            // are raised to 2.8 s.
            return Mathf.Max(2.8f,
                             InstantDeLEffet(k)+Mathf.Max(duree,courseDuDisque)+casque);
        }

        /// <summary>
        /// Full motion only. Any other regime takes the unstaged path.
        /// </summary>
        void AvancerUnPonctuelEnScene(float t)
        {
            if(instance==null) return;
            if(regimeMonte!=UI2Motion.Regime.Complet) { AvancerUnPonctuel(t); return; }
            float cadence=cadenceDuPonctuel;
            // cadenceDuPonctuel starts at 2.8 after teardown. If it were 0, the division would
            // give no usable cycle.
            int cycle=Mathf.FloorToInt(t/cadence);
            float h=t-cycle*cadence;
            float dureeDeLEffet=InstantDeLEffet(kind);
            if(kind=="spawn_effect")
            {
                // During the first 0.5 s of a cycle the body is hidden. From 0.5 s to 0.5 s past
                // the effect instant, the spawn pose is applied.
                bool levee = h < 0.5f;
                PoserLApparition(!levee && h < dureeDeLEffet + 0.5f);
                // The body stays hidden until the effect instant. In the last 0.25 s before it,
                // the body is hidden only while it is above the ceiling.
                CacherLeCorps(levee ||
                              (h < dureeDeLEffet && (h < dureeDeLEffet - 0.25f || CorpsAuDessusDuPlafond())));
            }
            // The cycle number is compared against dernierCycle, so particles are stopped and
            // cleared exactly once when a new cycle starts.
            if(cycle!=dernierCycle)
            {
                dernierCycle=cycle;
                ArreterEtVider(systemesDeLInstance,traineesDeLInstance);
            }
            // Le point joue une fois par cycle, une fois l'instant de l'effet atteint.
            if(h>=dureeDeLEffet && dernierPonctuelJoue!=cycle)
            {
                dernierPonctuelJoue=cycle;
                Jouer(systemesDeLInstance,traineesDeLInstance);
                // The hero pose has its own guard, so it fires once per cycle even if the play
                // guard is reset.
                if(kind=="victory_effect" && derniereVictoirePosee!=cycle)
                {
                    derniereVictoirePosee=cycle;
                    LancerLaPoseDeHeros();
                }
            }
        }

        // Le profil de l'aller-retour : le mannequin part du centre, va à sa cible
        // et revient.
        public static float ProfilDuDash(float x)
        {
            // Input is clamped to 0..1 and gives a quarter sine: 0 → 0, 0.5 → 0.707, 1 → 1. The
            // motion eases out at the target.
            return Mathf.Sin(0.5f*Mathf.PI*Mathf.Clamp01(x));
        }
        public static float PlaceDuDash(float t,out bool enCourse,out bool retour)
        {
            // Each leg is 0.2 s of motion and then 0.8 s of hold. One out-and-back takes 2 s.
            float aller=0.20f, cycle=aller+0.80f; // un accueil bref, un demi-tour roulé
            // t = 0.1 gives place 0.707 on the way out. t = 1.1 is on the way back and gives 1 -
            // 0.707 = 0.293. Negative t is wrapped by Repeat.
            float place=Mathf.Repeat(t,2f*cycle);
            retour=place>=cycle;
            float trajet=retour?place-cycle:place;
            enCourse=trajet<aller;
            float p=enCourse?ProfilDuDash(trajet/aller):1f;
            return retour?1f-p:p;
        }
        // Certains effets tiennent leurs propres couleurs : `couleursFixes` du
        // catalogue le dit explicitement.
        public static bool CouleursFixesEnVitrine(string kind, string cle)
        {
            CatalogueDeRecompenses catalogue=CatalogueDeRecompenses.Actuel;
            // No catalogue, or an empty key, counts as not fixed.
            return catalogue!=null && !string.IsNullOrEmpty(cle)
                && catalogue.Vfx(kind,cle).couleursFixes;
        }

        // Quand le catalogue déclare une équipe d'aperçu pour le boomerang, elle est
        // servie telle quelle ; sinon l'équipe de démonstration.
        public static bool TryCouleurDApercuDeclaree(string cleDuSkin, out Color couleur)
        {
            var catalogue=CatalogueDeRecompenses.Actuel;
            var p=catalogue!=null && !string.IsNullOrEmpty(cleDuSkin) ? catalogue.Vfx("boomerang",cleDuSkin) : null;
            if(p!=null && !string.IsNullOrEmpty(p.equipeDApercu)
               && ColorUtility.TryParseHtmlString(p.equipeDApercu,out Color c)) { couleur=new Color(c.r,c.g,c.b,1f); return true; }
            couleur=EquipeDeDemonstration; return false;
        }
        public static Color CouleurDuFrisbeeEnVitrine(string cleDuSkin)
        {
            // The result flag is ignored on purpose. The out value is always a usable colour,
            // either declared or the demonstration one.
            TryCouleurDApercuDeclaree(cleDuSkin,out Color couleur);
            return couleur;
        }

        /// <summary>
        /// Le teint du disque en vitrine. Retourne faux quand le modèle annonce des
        /// couleurs qui lui sont propres et qu'aucune équipe d'aperçu n'est déclarée :
        /// il garde alors ses couleurs natives.
        /// </summary>
        public static bool CouleurDuDisqueEnVitrine(string cleDuSkin,out Color couleur)
        {
            // The declared colour is checked first. The check for fixed colours matters only when
            // no preview team is declared.
            return TryCouleurDApercuDeclaree(cleDuSkin,out couleur) || !CouleursFixesEnVitrine("boomerang",cleDuSkin);
        }
        public string KindMontre => kind;
        public string CleMontree => cle;
        public GameObject Instance => instance;
        /// <summary>
        /// With no window set, the stage box itself serves as the clipping window.
        /// </summary>
        public RectTransform FenetreDeDecoupe => fenetre!=null ? fenetre : (stage!=null ? stage.Boite() : null);
        public void PoserLaVitrine(RectTransform fenetreDeLaVitrine, params RectTransform[] piecesAuDessus)
        {
            fenetre=fenetreDeLaVitrine;
            // A null panel array becomes empty. The canvas array is resized to match, one entry
            // per panel.
            auDessus=piecesAuDessus ?? new RectTransform[0];
            canevasDesPieces=new Canvas[auDessus.Length];
            TenirLaVitrine(true);
        }

        public void PoserLePlafond(params RectTransform[] entetes)
        {
            plafonds=entetes ?? new RectTransform[0];
            Decouper(true);
        }
        public void PoserLePlafondDeLaBulle(RectTransform piece) { plafondDeLaBulle=piece; }

        public void PoserLesReculs(ReculsDesEffets reculsDeLaVitrine)
        {
            reculs=reculsDeLaVitrine;
            reculsPoses=true;
            // With no effect shown, the recul is 1.
            ReculerLaVitrine(string.IsNullOrEmpty(kind)?1f:reculs.Pour(kind));
        }
        /// <summary>
        /// Le recul posé après cadrage.
        /// </summary>
        public float ReculPose => reculPose;
        void ReculerLaVitrine(float recul)
        {
            // Does nothing until the reculs are set, so calls made before PoserLesReculs do not
            // frame anything.
            if(!reculsPoses||stage==null) return;
            stage.plafondSurLaCompositionFinale=true;
            // L'encadrement du dash et du boomerang l'emporte sur le recul de la table.
            float desaxe;
            // For dash and boomerang, the recul returned by the framing replaces the table value.
            recul=CadrageDeLaScene(recul,out desaxe);
            // Au recul plein avec décalage nul, le stage reprend ses réglages.
            if(recul>=0.999f && Mathf.Abs(desaxe)<0.01f || !stage.TryRacineNominale(out Vector2 r,out float h))
            { recul=1f; stage.PoserLeCadrage(1f,Vector2.zero); }
            else stage.PoserLeCadrage(recul,r*(1f-recul)+new Vector2(desaxe,0f));
            reculPose=recul;
            if(!socleCherche) { socleCherche=true; socle=stage.GetComponentInChildren<UI2SoclePeint>(true); }
            // The painted base scales with the same recul as the stage.
            if(socle!=null) socle.echelle=recul;
        }

        // Les bornes posées au dessinateur, en repère du stage.
        public Vector4 BornesDeDecoupe => bornesAppliquees;
        // Le point le plus bas où les en-têtes du plafond touchent la fenêtre,
        // au-dessus de son centre.
        float BordDuPlafond(RectTransform f,Rect r)
        {
            float haut=r.yMax;
            for(int p=0;p<plafonds.Length;p++)
            {
                RectTransform h=plafonds[p];
                if(h==null || !h.gameObject.activeInHierarchy) continue;
                h.GetWorldCorners(coinsDUnEnTete);
                float bas=float.MaxValue;
                for(int i=0;i<4;i++) bas=Mathf.Min(bas,f.InverseTransformPoint(coinsDUnEnTete[i]).y);
                // Only headers whose lower edge is above the window centre count, so a panel
                // covering the bottom half never lowers the ceiling. With no such header, the
                // ceiling is the window top.
                if(bas>r.center.y && bas<haut) haut=bas;
            }
            return haut;
        }

        // La vitrine est un composant posé sur le stage.
        public static UI2ApercuDeRecompense Assurer(UI2CreatureStage vitrine)
        {
            if(vitrine==null) return null;
            var v=vitrine.GetComponent<UI2ApercuDeRecompense>();
            // One preview per stage. A later call reuses it and rebinds the stage.
            if(v==null) v=vitrine.gameObject.AddComponent<UI2ApercuDeRecompense>();
            v.stage=vitrine;
            return v;
        }

        public void PoserLeDisqueDuJeu(Mesh maillage,Material materiau)
        {
            maillageDuDisque=maillage;
            materiauSourceDuDisque=materiau;
        }

        public void MontrerUnEffet(string kindEffet,string cleEffet,string paletteCle,Color couleur)
        {
            // Showing the same effect, palette and model again is skipped, but only while
            // something is mounted. Otherwise it would restart on every call.
            if(kindEffet==kind && cleEffet==cle && paletteCle==palette
               && modeleMonte==Modele() && (instance!=null || disque!=null))
                return;
            Demonter();
            // The skin-worn wait is reset only when the effect itself changes, not when only the
            // palette changes.
            if(kindEffet!=kind || cleEffet!=cle) skinPorteAttendu=false;
            kind=kindEffet; cle=cleEffet; palette=paletteCle; forme=null;
            couleurDuJoueur=couleur;
            regimeMonte=UI2Motion.RegimeClair;
            ReculerLaVitrine(reculs.Pour(kind));
            // Frozen regimes get a still pose. The others get a full mount, a restart and an
            // immediate window refresh.
            if(SeFige(kind,regimeMonte)) PoserLaPose(); else { Monter(); Rejouer(); TenirLaVitrine(true); }
        }
        // La pose du modèle à son instant, puis les positions et échelles de référence,
        // en local et en monde.
        void PoserLaPose()
        {
            // PoserAuTemps rebuilds the instance, so the reference positions are read only after
            // it returns.
            PoserAuTemps(InstantDePose(kind));
            var m=Modele();
            positionDeLaPose=m!=null ? m.transform.localPosition : Vector3.zero;
            echelleDeLaPose=m!=null ? m.transform.localScale : Vector3.zero;
            dernierePlaceVue=positionDeLaPose; derniereEchelleVue=echelleDeLaPose;
            positionMondeDeLaPose=m!=null ? m.transform.position : Vector3.zero;
            echelleMondeDeLaPose=m!=null ? m.transform.lossyScale : Vector3.zero;
            dernierePlaceMondeVue=positionMondeDeLaPose; derniereEchelleMondeVue=echelleMondeDeLaPose;
        }
        // Quand le régime a changé depuis le montage, l'effet est démonté puis remonté.
        bool SuivreLeRegime()
        {
            // Emotes are never remounted for motion changes.
            if(string.IsNullOrEmpty(kind) || kind=="emote" || UI2Motion.RegimeClair==regimeMonte) return false;
            // Copied before Demonter, because it clears kind, cle, palette and the colour.
            string k=kind,c=cle,v=palette; Color couleur=couleurDuJoueur;
            Demonter();
            MontrerUnEffet(k,c,v,couleur);
            return true;
        }

        // Un changement d'échelle du corps tenu : le disque, et pour le boomerang
        // l'étincelle, l'éclat et les pièces du kit, suivent le même rapport.
        void SuivreLEchelleDuCorps()
        {
            if(modeleMonte==null || echelleLocaleAuMontage<=0f) return;
            float rapport=Mathf.Abs(modeleMonte.transform.localScale.x)/echelleLocaleAuMontage;
            // Changes below 0.0001 are ignored, so scales are not rewritten every frame.
            if(Mathf.Abs(rapport-rapportSuivi)<=0.0001f) return;
            rapportSuivi=rapport;
            if(disque!=null) disque.transform.localScale=echelleDuDisqueAuMontage*rapport;
            if(kind=="boomerang")
            {
                if(etincelle!=null) etincelle.transform.localScale=echelleDeLEtincelleAuMontage*rapport;
                if(eclatDuSkin!=null) eclatDuSkin.transform.localScale=echelleDeLEclatAuMontage*rapport;
                for(int i=0;i<piecesDuKit.Length;i++)
                    // Une pièce accrochée au disque suit déjà le disque.
                    if(piecesDuKit[i]!=null && (disque==null || piecesDuKit[i].transform.parent!=disque.transform))
                        piecesDuKit[i].transform.localScale=echellesDuKitAuMontage[i]*rapport;
                return;
            }
            if(kind=="dash_trail") echelleDuDash=echelleDuDashAuMontage*rapport;
        }
        void RegleLeFrisbeeAuRapport(float rapport)
        {
            RalentiEtDensiteDuFrisbee(vitesseDuFrisbeeAuMontage,out float ralenti,out float densite);
            // The density is divided by both the mount-time density and the scale ratio. Each
            // divisor is floored at 0.0001 to avoid division by zero.
            densite/=Mathf.Max(0.0001f,densiteDuFrisbeeAuMontage)*Mathf.Max(0.0001f,rapport);
            for(int i=0;i<systemesDeLInstance.Length && i<distancesDuFrisbee.Length;i++)
            {
                ParticleSystem sy=systemesDeLInstance[i];
                if(sy==null) continue;
                ParticleSystem.MainModule m=sy.main;
                m.simulationSpeed=ralenti;
                if(distancesDuFrisbee[i]>0f)
                {
                    ParticleSystem.EmissionModule em=sy.emission;
                    em.rateOverDistanceMultiplier=distancesDuFrisbee[i]*densite;
                }
                if(rubansDuFrisbee[i]>0f)
                {
                    ParticleSystem.TrailModule tr=sy.trails;
                    // The trail texture is stretched by the inverse ratio, so its pattern keeps a
                    // constant look as the body scales.
                    tr.textureScale=new Vector2(rubansDuFrisbee[i]/Mathf.Max(0.0001f,rapport),tr.textureScale.y);
                }
            }
        }

        // Vrai si l'un des trois axes diffère de plus que la tolérance absolue.
        static bool Bouge(Vector3 a,Vector3 b,float tolerance)
            => Mathf.Abs(a.x-b.x)>tolerance || Mathf.Abs(a.y-b.y)>tolerance || Mathf.Abs(a.z-b.z)>tolerance;

        void TenirLaPose()
        {
            var corps=Modele();
            if(corps==null) return;
            Vector3 position=corps.transform.localPosition, abs=corps.transform.localScale;
            Vector3 posMonde=corps.transform.position, echMonde=corps.transform.lossyScale;
            // Seuil tenu à une fraction de l'échelle en monde.
            float tol=0.001f*Mathf.Max(0.0001f,Mathf.Abs(echMonde.x));
            bool occupe=!Bouge(posMonde,dernierePlaceMondeVue,tol) && !Bouge(echMonde,derniereEchelleMondeVue,tol);
            bool glissement=Bouge(posMonde,positionMondeDeLaPose,tol) || Bouge(echMonde,echelleMondeDeLaPose,tol);
            // The body counts as still only when its local values match the last frame exactly and
            // its world values stay within tolerance.
            bool pose=position==dernierePlaceVue && abs==derniereEchelleVue && occupe;
            dernierePlaceVue=position; derniereEchelleVue=abs;
            dernierePlaceMondeVue=posMonde; derniereEchelleMondeVue=echMonde;
            // Le corps s'est stabilisé ailleurs que sur la pose : on la repose.
            if(pose && (position!=positionDeLaPose || abs!=echelleDeLaPose || glissement))
                PoserLaPose();
        }
        public static bool SeFige(string k,UI2Motion.Regime regime)
        {
            if(string.IsNullOrEmpty(k) || k=="emote") return false;
            // With motion off, every effect except an emote is frozen. With reduced motion, only
            // dash and boomerang freeze.
            if(regime==UI2Motion.Regime.Desactive) return true;
            return regime==UI2Motion.Regime.Reduit && (k=="dash_trail" || k=="boomerang");
        }
        public static float InstantDePose(string k)
        {
            switch(k)
            {
                case "dash_trail": return 0.19f;
                case "boomerang": return 0.47000003f;
                case "spawn_effect": return 0.30f;
                case "victory_effect": return 0.80f;
                // Kinds not listed, including emote, pose at 1.30 s.
                default: return 1.30f;
            }
        }
        public bool EstPose => SeFige(kind,regimeMonte);
        public void MontrerUneEmote(string cleEmote,string formeServie,UI2BulleDEmote bulleDeLEcran,RectTransform coucheDeLaBulle,Color couleur)
        {
            // The same emote on the same bubble is not restarted.
            if(kind=="emote" && cleEmote==cle && bulle==bulleDeLEcran) return;
            Demonter();
            ReculerLaVitrine(1f);
            kind="emote"; cle=cleEmote; forme=formeServie; bulle=bulleDeLEcran; couche=coucheDeLaBulle;
            couleurDuJoueur=couleur;
            modeleMonte=Modele();
            Rejouer();
        }
        /// <summary>Retire l'aperçu sans détruire la vitrine.</summary>
        public void Arreter() { Demonter(); ReculerLaVitrine(1f); }

        void Demonter()
        {
            DefaireLaSceneDuDisque();
            DefaireLaScene();
            RendreLeModele();
            Detruire(ref instance); Detruire(ref etincelle);
            for(int i=0;i<piecesDuKit.Length;i++) Detruire(ref piecesDuKit[i]);
            // Kit arrays are replaced with shared empty instances instead of null, so loops
            // elsewhere can read Length without a check.
            piecesDuKit=AucunObjet; evenementsDuKit=AucunEvenement; systemesDuKit=AucunsSystemesDuKit; traineesDuKit=AucunesTraineesDuKit; echellesDuKitAuMontage=AucuneEchelle;
            maillagesDuKit=AucunsMaillagesDuKit; maillagesAllumesDuKit=AucunsEtatsDuKit; dernierTourDuKit=-1;
            Detruire(ref disque);
            if(racineDePartie!=null) DetruireObjet(racineDePartie.gameObject);
            racineDePartie=null; traineeDuJeu=null;
            if(materiauDuDisque!=null) { DetruireObjet(materiauDuDisque); materiauDuDisque=null; }
            // Only a bubble that is not already off is released.
            if(bulle!=null && bulle.EtatCourant!=UI2BulleDEmote.Etat.Libre) bulle.Liberer();
            bulle=null; systemes.Clear(); rendus.Clear();
            systemesDeLInstance=systemesDeLEtincelle=AucunSysteme; traineesDeLInstance=traineesDeLEtincelle=AucuneTrainee;
            cadenceDuPonctuel=2.8f;
            vieDuSillage=0f;
            vitessesDuSillage=AucunFlottant; distancesDuFrisbee=rubansDuFrisbee=AucunFlottant;
            tauxDuSillageAuMontage=rubansDuSillageAuMontage=AucunFlottant;
            corpsDuSillage=null; echelleMondeDuSillageAuMontage=0f; rapportMondeDuSillage=1f;
            echelleLocaleAuMontage=0f;
            rapportSuivi=1f;
            kind=null; cle=null; palette=null; forme=null; modeleMonte=null;
            // -1 does not match cycle 0, so the first cycle always clears and plays.
            dernierCycle=-1f;
        }

        // L'aperçu cesse de bouger sans changer d'effet.
        public void Retenir(bool retenir) { retenu=retenir; TenirLaRetenue(); }
        void TenirLaRetenue()
        {
            // The disc is toggled only when its state differs, so SetActive is not called every
            // frame.
            if(disque!=null && disque.activeSelf==retenu) disque.SetActive(!retenu);
        }

        /// <summary>Repart du début, comme une nouvelle campagne d'effet.</summary>
        public void Rejouer()
        {
            // A frozen preview has no timeline to restart.
            if(EstPose) return;
            debut=Maintenant(); dernierCycle=-1f; dernierTourDuKit=-1; passageDuDisque=-1;
            if(kind=="emote") JouerLEmote(0f);
            Avancer(0f,0f);
        }

        void OnDisable()
        {
            LacherLOmbreDeLaCreature();
            RendreLaCreatureALaScene();
            RendreLeModele();
            if(bulle!=null && bulle.EtatCourant!=UI2BulleDEmote.Etat.Libre) bulle.Liberer();
        }
        void OnDestroy() { Demonter(); }

        /// <summary>
        /// Edit mode is excluded. In edit mode, SuivreLesExtremitesHorsPlay drives the limbs
        /// instead.
        /// </summary>
        void LateUpdate()  // après Animator.Update : le corps et ses extrémités sont posés
        {
            if(!Application.isPlaying) return;
            if(string.IsNullOrEmpty(kind))
            {
                // Aucun effet à montrer : la vitrine est tout de même tenue.
                if(auDessus.Length!=0) TenirLaVitrine(false);
                return;
            }
            // Le modèle a changé sous l'aperçu : l'effet est remonté sur le nouveau.
            if(Modele()!=modeleMonte)
            {
                // Copied before Demonter, which clears them. The remount then runs against the new
                // model.
                string k=kind,c=cle,v=palette; string f=forme; UI2BulleDEmote b=bulle; RectTransform cc=couche; Color couleur=couleurDuJoueur;
                Demonter();
                if(k=="emote") MontrerUneEmote(c,f,b,cc,couleur);
                else MontrerUnEffet(k,c,v,couleur);
                return;
            }
            if(retenu) TenirLaRetenue();
            // A regime change remounts everything, so this frame stops here.
            if(SuivreLeRegime()) return;
            if(EstPose) TenirLaPose(); else { SuivreLEchelleDuCorps(); SuivreLUniteDeJeuDuSillage(); Avancer(Maintenant()-debut, Time.unscaledDeltaTime); }
            TenirLaVitrine(false);
        }

        /// <summary>
        /// Fige l'aperçu sur l'image d'un effet à l'instant donné.
        /// </summary>
        public void PoserAuTemps(float t)
        {
            if(string.IsNullOrEmpty(kind)) return;
            if(kind=="emote")
            {
                JouerLEmote(0f);
                PoserLaBulle(t,true,0f);
                return;
            }
            // L'instance est reconstruite complète avant d'être avancée à t.
            string k=kind,c=cle,v=palette; Color couleur=couleurDuJoueur;
            // The teardown wipes kind and the related fields. They are restored before Monter.
            Demonter();
            kind=k; cle=c; palette=v; couleurDuJoueur=couleur;
            Monter();
            debut=0f; dernierCycle=-1f;
            RemettreLAnimateurHorsPlay();
            // Avance par pas de 1/60 s jusqu'à t.
            int pas=Mathf.Max(1, Mathf.CeilToInt(t/(1f/60f)));
            for(int i=0;i<=pas;i++) PoserLePas(Mathf.Min(t,i*(1f/60f)), i==0 ? 0f : 1f/60f);
            TenirLaVitrine(true);
            if(EstPose) FigerLeTempsDesMatieres(t);
        }
    }
}
