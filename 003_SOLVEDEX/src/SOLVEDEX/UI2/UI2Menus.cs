using System.Collections.Generic;
using Unity.Profiling;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
/// <summary>
/// The open-screen stack, and the only door through which a screen opens,
/// closes or moves.
///
/// It knows the table of screens that were <see cref="Register"/>ed and the
/// stack of screens that are open right now. When there is no <c>UIManager</c>
/// in the scene, the answer is a named error log and a refusal, never a guess
/// presented as success.
/// </summary>
public static class UI2Menus
{
    /// <summary>Log tag : one name was offered twice. The second screen is ignored
    /// ; the one already there keeps answering.</summary>
    public const string DuplicateTag = "UI2_SCREEN_DUPLICATE";

    /// <summary>Log tag : <c>Open</c> was asked for a name nothing registered. No
    /// screen is opened.</summary>
    public const string UnknownScreenTag = "UI2_SCREEN_UNKNOWN";

    /// <summary>Log tag : the screen is already open. Opening it again does not
    /// nest a second instance on top of itself.</summary>
    public const string AlreadyOpenTag = "UI2_SCREEN_DEJA_OUVERT";

    /// <summary>Log tag : a replacement was asked for while the screen to replace
    /// is not at the top of the stack.</summary>
    public const string RemplacementSansSommetTag = "UI2_REMPLACEMENT_SANS_SOMMET";

    /// <summary>Log tag : a replacement that also retires the screens covered by
    /// the replaced top.</summary>
    public const string RemplacementDuRecouvertTag = "UI2_REMPLACEMENT_DU_RECOUVERT";

    /// <summary>Log tag : a screen already open lower in the stack was asked for
    /// again and is brought back.</summary>
    public const string RevenuTag = "UI2_SCREEN_REVENU";

    /// <summary>
    /// The floor under which an overlay image no longer counts as covering
    /// what is behind it.
    /// </summary>
    public const float OpaciteMinimaleDUneSurcouche = 0.05f;

    /// <summary>Log tag : a screen already open lower in the stack is taken out
    /// and reopened on top as a modal.</summary>
    public const string RameneeAuSommetTag = "UI2_RAMENEE_AU_SOMMET";

    /// <summary>
    /// Called when the pointer becomes wanted or stops being wanted. Setting it
    /// to null restores the default arming.
    /// </summary>
    public static System.Action<bool> PointerArmingHook
    {
        get => pointerArmingHook;
        // Null is never stored. Assigning null restores the default arming, which is why
        // ArmerLeCrochetDuPointeur's null check normally never fires.
        set => pointerArmingHook = value ?? DefaultPointerArming;
    }

    /// <summary>
    /// Whether anything currently needs the OS pointer to be present : at
    /// least one screen is open, or a carrier is holding it.
    /// </summary>
    public static bool PointeurVoulu
    {
        get { return openScreens.Count > 0 || porteursDuPointeur.Count > 0; }
    }

    /// <summary>How many carriers are holding the pointer right now.</summary>
    public static int PorteursDuPointeur { get { return porteursDuPointeur.Count; } }

    /// <summary>
    /// Holds the OS pointer's presence on behalf of one carrier. Idempotent, so a
    /// system may ask again ; the pointer is armed on the way from nothing to
    /// something.
    /// </summary>
    public static void TenirLePointeur(Object porteur)
    {
        // Null is tested by reference. A destroyed object passes this test and stays listed until
        // released.
        if (ReferenceEquals(porteur, null) || porteursDuPointeur.Contains(porteur))
            return;

        // PointeurVoulu is read before the add, so the hook only fires on the way from nothing
        // wanted to something wanted.
        bool voulu = PointeurVoulu;
        porteursDuPointeur.Add(porteur);
        if (!voulu)
            ArmerLeCrochetDuPointeur(true);
    }

    /// <summary>
    /// Let the pointer go. Only actually disarms it when nothing wants it any
    /// more : no carrier remains and no screen is open.
    /// </summary>
    public static void RelacherLePointeur(Object porteur)
    {
        // Matched by reference so a destroyed Unity object still compares, where == would already
        // report it as null.
        int rang = -1;
        for (int i = 0; i < porteursDuPointeur.Count; i++)
            if (ReferenceEquals(porteursDuPointeur[i], porteur)) { rang = i; break; }
        if (rang < 0)
            return;

        porteursDuPointeur.RemoveAt(rang);
        if (!PointeurVoulu)
            ArmerLeCrochetDuPointeur(false);
    }

    /// <summary>Number of registered screens.</summary>
    public static int Count
    {
        get { return screens.Count; }
    }

    /// <summary>Number of screens open right now.</summary>
    public static int OpenCount
    {
        get { return openScreens.Count; }
    }

    /// <summary>Names of the registered screens.</summary>
    public static IEnumerable<string> Names
    {
        get { return screens.Keys; }
    }

    /// <summary>
    /// Register a screen under a name. Returns false on a duplicate, which is
    /// reported as a named error and changes nothing.
    /// </summary>
    public static bool Register(string name, UI2MenuBase screen)
    {
        if (string.IsNullOrEmpty(name) || screen == null)
            return false;

        if (screens.ContainsKey(name))
        {
            Debug.LogError("[BBBUI2] " + DuplicateTag + " screen=" + name
                + " consequence=second-enregistrement-ignore", screen);
            return false;
        }

        screen.ScreenName = name;
        screens.Add(name, screen);
        return true;
    }

    /// <summary>Remove a name from the table. Returns false if it was not there.</summary>
    public static bool Unregister(string name)
    {
        return !string.IsNullOrEmpty(name) && screens.Remove(name);
    }

    /// <summary>True when a name is registered.</summary>
    public static bool Has(string name)
    {
        return !string.IsNullOrEmpty(name) && screens.ContainsKey(name);
    }

    /// <summary>The screen behind a name, or null.</summary>
    public static UI2MenuBase Get(string name)
    {
        UI2MenuBase screen;
        return !string.IsNullOrEmpty(name) && screens.TryGetValue(name, out screen) && screen != null
            ? screen
            : null;
    }

    /// <summary>
    /// Open a registered screen on the stack.
    /// </summary>
    public static bool Open(string name)
    {
        return Open(name, false);
    }

    /// <summary>
    /// Open a registered screen on the stack, as a modal when asked. The push is
    /// delegated synchronously and the answer follows it.
    /// </summary>
    private static bool Open(string name, bool asModal)
    {
        UI2TraceAffichage.EcranDemande(name);
        // Any exit still playing is finished first, so the stack read below is final and not
        // mid-transition.
        UI2Transitions.TerminerLaSortieEnCours();

        UI2MenuBase screen = Get(name);
        if (screen == null)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " known=" + Count
                + " consequence=aucune-ouverture");
            return false;
        }

        if (IsScreenOpen(screen))
        {
            // Opening it again would nest a second instance of the same screen
            // on top of itself ; closing it once would then reveal the first.
            Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name
                + " consequence=aucune-seconde-ouverture"
                + " (le pointeur resterait desarme sur un ecran encore affiche)");
            return false;
        }

        // Click-outside closing is granted only to modals, and only when the screen asks for it or
        // the compact modal closes on its veil.
        UI2ClicDehors.Accorder(screen, asModal
            && (screen.SeFermeAuClicHorsDuPanneau || UI2ModaleCompacte.FermeAuVoile(screen)));

        // A hook decides instead of the manager, after the unknown-screen and already-open checks
        // have run.
        System.Func<string, bool, bool> hook = OpenHook;
        if (hook != null)
            return hook(name, asModal);

        if (!Singleton<UIManager>.InstanceExists)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name
                + " detail=uimanager-absent consequence=aucune-ouverture");
            return false;
        }

        // A modal is pushed on top of what is there ; a plain screen goes
        // through the stack mutation, which may play the old top's exit.
        if (asModal)
            Singleton<UIManager>.Instance.PushMenu(screen, false);
        else
            MuterLaPile(screen, () => Singleton<UIManager>.Instance.PushMenu(screen, true));
        return true;
    }

    /// <summary>Redirects an opening instead of pushing on the <c>UIManager</c>.</summary>
    public static System.Func<string, bool, bool> OpenHook { get; set; }

    private static void MuterLaPile(UI2MenuBase entrant, System.Action mutation)
    {
        UI2MenuBase avant = SommetUI2();
        // When the old top can leave as a ghost, the mutation runs under it, so the exit plays
        // while the new screen arrives.
        if (UI2Transitions.SortieEnFantomePossible(avant, entrant))
        {
            UI2Transitions.MuterAvecFantome(avant, mutation, false);
            return;
        }
        mutation();
    }

    /// <summary>
    /// Replace the scene at the TOP of the stack with a registered one. When the
    /// screen to replace is not the one on top, the new screen is pushed instead,
    /// and the log says so.
    /// </summary>
    public static bool Remplacer(string name, UI2MenuBase remplace)
    {
        UI2Transitions.TerminerLaSortieEnCours();

        UI2MenuBase screen = Get(name);
        if (screen == null)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=remplacement"
                + " known=" + Count + " consequence=aucune-ouverture");
            return false;
        }
        if (IsScreenOpen(screen))
        {
            Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=remplacement"
                + " consequence=aucune-seconde-ouverture");
            return false;
        }

        UI2ClicDehors.Accorder(screen, false);

        System.Func<string, bool, bool> hook = OpenHook;
        if (hook != null)
            return hook(name, false);

        if (!Singleton<UIManager>.InstanceExists)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=remplacement"
                + " detail=uimanager-absent consequence=aucune-ouverture");
            return false;
        }

        // A replace aimed at a screen no longer on top falls back to a push instead of replacing
        // whatever is there now.
        if (remplace == null || SommetUI2() != remplace)
        {
            Debug.LogWarning("[BBBUI2] " + RemplacementSansSommetTag + " screen=" + name
                + " attendu=" + (remplace == null ? "(null)" : remplace.name)
                + " consequence=empilement-au-lieu-du-remplacement");
            MuterLaPile(screen, () => Singleton<UIManager>.Instance.PushMenu(screen, true));
            return true;
        }

        MuterLaPile(screen, () => Singleton<UIManager>.Instance.ReplaceTopMenu(screen));
        return true;
    }

    /// <summary>
    /// Replace a sub-page on top of the stack with a registered screen, first
    /// retiring every screen between the sub-page and its root (the root
    /// included). Nothing is touched unless every one of them can be retired.
    /// </summary>
    public static bool RemplacerLaSousPageEtSaRacine(string name, UI2MenuBase sousPage,
        UI2MenuBase racine)
    {
        UI2Transitions.TerminerLaSortieEnCours();

        UI2MenuBase screen = Get(name);
        if (screen == null || IsScreenOpen(screen))
        {
            Debug.LogWarning("[BBBUI2] " + RemplacementDuRecouvertTag + " screen=" + name
                + " forme=sous-page statut=refus detail="
                + (screen == null ? "inconnu" : "deja-ouvert")
                + " consequence=rien-touche");
            return false;
        }

        System.Func<string, bool, bool> hook = OpenHook;
        // With a hook, the top and manager checks are left to the hook.
        if (hook == null)
        {
            if (!Singleton<UIManager>.InstanceExists || sousPage == null
                || SommetUI2() != sousPage)
            {
                Debug.LogWarning("[BBBUI2] " + RemplacementSansSommetTag + " screen=" + name
                    + " forme=sous-page consequence=rien-touche");
                return false;
            }
        }

        // Check first that every screen below the sub-page down to its root can
        // be retired, then retire them ; the sub-page itself is replaced last.
        UIManager gestionnaire = Singleton<UIManager>.InstanceExists
            ? Singleton<UIManager>.Instance
            : null;
        int rangDeLaRacine = RangDansLaPile(racine);
        int rangDeLaSousPage = RangDansLaPile(sousPage);
        // Walks downward from just under the sub-page to the root, inclusive. A missing root (rank
        // -1) or a missing manager makes the loop run zero times.
        for (int rang = rangDeLaSousPage - 1; gestionnaire != null && rangDeLaRacine >= 0
            && rang >= rangDeLaRacine; rang--)
        {
            UI2MenuBase envisage = EcranOuvertAuRang(rang);
            // The incoming screen is skipped so it is never retired from under itself.
            if (envisage == null || ReferenceEquals(envisage, screen))
                continue;
            if (!gestionnaire.PeutRetirerDeLaPile(envisage))
            {
                Debug.LogWarning("[BBBUI2] " + RemplacementDuRecouvertTag + " screen=" + name
                    + " retire=" + envisage.name
                    + " forme=sous-page statut=refus detail=retrait-impossible"
                    + " consequence=rien-touche");
                return false;
            }
        }
        // The second pass only runs after the first proved every retirement possible. A retirement
        // can still fail here, though, leaving earlier ones done.
        for (int rang = rangDeLaSousPage - 1; gestionnaire != null && rangDeLaRacine >= 0
            && rang >= rangDeLaRacine; rang--)
        {
            UI2MenuBase envisage = EcranOuvertAuRang(rang);
            if (envisage == null || ReferenceEquals(envisage, screen))
                continue;
            if (!gestionnaire.RetirerDeLaPile(envisage))
            {
                Debug.LogWarning("[BBBUI2] " + RemplacementDuRecouvertTag + " screen=" + name
                    + " retire=" + envisage.name
                    + " forme=sous-page statut=refus detail=retrait-impossible");
                return false;
            }
        }

        UI2ClicDehors.Accorder(screen, false);
        if (hook != null)
            return hook(name, false);

        MuterLaPile(screen, () => gestionnaire.ReplaceTopMenu(screen));

        Debug.Log("[BBBUI2] " + RemplacementDuRecouvertTag + " screen=" + name
            + " forme=sous-page sousPage=" + sousPage.name
            + " racine=" + (racine != null ? racine.name : "(aucune)")
            + " ouverts=" + OpenCount);
        return true;
    }

    /// <summary>
    /// Return to an OPEN screen that survives lower in the stack, closing
    /// everything above it. Returns false when the screen is not open or not
    /// below the top, which the caller treats as "do the full opening instead".
    /// </summary>
    public static bool RevenirA(UI2MenuBase cible)
    {
        UI2MenuBase sommet = SommetUI2();
        int rangCible = RangDansLaPile(cible);
        int rangSommet = RangDansLaPile(sommet);
        // The target must sit strictly below the top. Equal ranks mean it is already the top,
        // which is not a return.
        if (cible == null || sommet == null || rangCible < 0 || rangCible >= rangSommet)
            return false;

        // Close ONLY what is above the target : the screens in between are taken
        // out of the stack, then the top is closed normally.
        if (rangSommet - rangCible > 1)
        {
            if (!Singleton<UIManager>.InstanceExists)
                return false;
            UIManager gestionnaire = Singleton<UIManager>.Instance;
            // Everything strictly between the target and the top is retired without exits. The top
            // alone closes with its exit.
            for (int rang = rangSommet - 1; rang > rangCible; rang--)
            {
                UI2MenuBase envisage = EcranOuvertAuRang(rang);
                if (envisage != null && !gestionnaire.RetirerDeLaPile(envisage))
                    return false;
            }
        }
        CloseTop();
        return true;
    }

    /// <summary>Replace the modal top with a registered screen, retiring the covered screen below it.</summary>
    public static bool RemplacerLaModaleEtLeRecouvert(string name, UI2MenuBase modale, UI2MenuBase recouvert)
    {
        UI2Transitions.TerminerLaSortieEnCours();

        UI2MenuBase screen = Get(name);
        if (screen == null)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=remplacement-du-recouvert"
                + " known=" + Count + " consequence=aucune-ouverture");
            return false;
        }
        if (IsScreenOpen(screen))
        {
            Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=remplacement-du-recouvert"
                + " consequence=aucune-seconde-ouverture");
            return false;
        }

        System.Func<string, bool, bool> hook = OpenHook;
        if (hook != null)
        {
            UI2ClicDehors.Accorder(screen, false);
            return hook(name, false);
        }

        if (!Singleton<UIManager>.InstanceExists)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=remplacement-du-recouvert"
                + " detail=uimanager-absent consequence=aucune-ouverture");
            return false;
        }

        if (modale == null || SommetUI2() != modale)
        {
            Debug.LogWarning("[BBBUI2] " + RemplacementSansSommetTag + " screen=" + name
                + " attendu=" + (modale == null ? "(null)" : modale.name)
                + " forme=remplacement-du-recouvert consequence=rien-touche");
            return false;
        }

        UIManager manager = Singleton<UIManager>.Instance;
        // The covered screen is retired only when it is a different screen from both the modal and
        // the incoming one.
        bool veutRetirerRecouvert = recouvert != null && recouvert != modale && recouvert != screen;
        if (veutRetirerRecouvert && !manager.RetirerDeLaPile(recouvert))
        {
            Debug.LogWarning("[BBBUI2] " + RemplacementDuRecouvertTag + " screen=" + name
                + " recouvert=" + recouvert.name
                + " statut=refus detail=retrait-impossible consequence=rien-touche");
            return false;
        }

        UI2ClicDehors.Accorder(screen, false);
        manager.ReplaceTopMenu(screen);

        Debug.Log("[BBBUI2] " + RemplacementDuRecouvertTag + " screen=" + name
            + " modale=" + modale.name + " recouvert=" + (veutRetirerRecouvert ? recouvert.name : "(aucun)")
            + " ouverts=" + OpenCount);
        return true;
    }

    /// <summary>
    /// Bascule vers un écran de navigation : revient à lui s'il est déjà ouvert,
    /// remplace un onglet au sommet, ou l'ouvre sinon.
    /// </summary>
    public static bool Basculer(string name)
    {
        using (UI2MarqueursDOuverture.Bascule.Auto())
        {
            UI2TraceAffichage.EcranDemande(name);
            UI2Transitions.TerminerLaSortieEnCours();

            UI2MenuBase screen = Get(name);
            if (screen == null)
            {
                Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=bascule"
                    + " known=" + Count + " consequence=aucune-bascule");
                return false;
            }

            System.Func<string, bool> hook = BasculerHook;
            if (hook != null)
                return hook(name);

            // IsScreenOpen already covers the top, since the top is on the stack. The top test
            // only saves the search.
            bool dejaOuvert = SommetUI2() == screen || IsScreenOpen(screen);
            if (dejaOuvert)
            {
                int rangRacine = RangDeLaRacineDeNavigation();
                int rangFrontiere = RangDuPlancherDeNavigation();
                int rangCible = RangDansLaPile(screen);
                // The target sits under a context screen that survives navigation. Unstacking to
                // it would close that context.
                if (rangFrontiere > rangRacine && rangCible < rangFrontiere)
                {
                    UI2MenuBase frontiere = openScreens[rangFrontiere];
                    // At or under the navigation root, the gesture goes back to the context
                    // instead of digging under it.
                    if (rangCible <= rangRacine)
                    {
                        Debug.Log("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                            + " detail=cible-sous-un-contexte contexte=" + frontiere.ScreenName
                            + " consequence=retour-au-contexte");
                        return SommetUI2() == frontiere || DepilerJusqua(frontiere, frontiere.ScreenName);
                    }

                    if (!Singleton<UIManager>.InstanceExists
                        || !Singleton<UIManager>.Instance.RetirerDeLaPile(screen))
                    {
                        Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                            + " detail=onglet-sous-un-contexte-non-retire contexte=" + frontiere.ScreenName
                            + " consequence=bascule-refusee-le-contexte-reste");
                        return false;
                    }
                    Debug.Log("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                        + " detail=onglet-sous-un-contexte contexte=" + frontiere.ScreenName
                        + " consequence=rouvert-au-dessus-du-contexte");
                    // The tab was taken out from under the context, so it is reopened as if
                    // closed.
                    dejaOuvert = false;
                }
            }

            if (dejaOuvert)
            {
                if (!DepilerJusqua(screen, name))
                    return false;
                if (ContratDeBasculeTenu(screen))
                {
                    UI2TraceAffichage.EcranRepris(screen);
                    return true;
                }
            }

            if (!NormaliserPourUneBascule(name))
                return false;

            if (SommetUI2() == screen)
            {
                UI2TraceAffichage.EcranRepris(screen);
                return true;
            }

            UI2MenuBase sommet = SommetUI2();
            if (sommet != null && sommet.EstUnOngletDeNavigation)
            {
                if (!Singleton<UIManager>.InstanceExists)
                {
                    Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=bascule"
                        + " detail=uimanager-absent consequence=aucune-bascule");
                    return false;
                }
                MuterLaPile(screen, () => Singleton<UIManager>.Instance.ReplaceTopMenu(screen));
                return true;
            }

            return Open(name);
        }
    }

    /// <summary>Open the target if absent, else bring it back to the top.</summary>
    public static bool OuvrirOuRevenir(string name)
    {
        UI2Transitions.TerminerLaSortieEnCours();

        UI2MenuBase screen = Get(name);
        if (screen == null || !IsScreenOpen(screen))
            return Open(name);
        if (SommetUI2() == screen) return true;

        int rangRacine = RangDeLaRacineDeNavigation();
        int rangFrontiere = RangDuPlancherDeNavigation();
        int rangCible = RangDansLaPile(screen);
        if (rangFrontiere > rangRacine && rangCible < rangFrontiere)
        {
            UI2MenuBase frontiere = openScreens[rangFrontiere];
            if (rangCible <= rangRacine)
            {
                Debug.Log("[BBBUI2] " + RevenuTag + " screen=" + name + " statut=retour-au-contexte"
                    + " contexte=" + frontiere.ScreenName + " ouverts=" + OpenCount);
                return SommetUI2() == frontiere || DepilerJusqua(frontiere, frontiere.ScreenName);
            }

            if (!Singleton<UIManager>.InstanceExists || !Singleton<UIManager>.Instance.RetirerDeLaPile(screen))
            {
                Debug.LogWarning("[BBBUI2] " + RevenuTag + " screen=" + name + " statut=refus detail=sous-un-contexte-non-retire"
                    + " contexte=" + frontiere.ScreenName
                    + " consequence=geste-refuse-le-contexte-reste");
                return false;
            }
            bool reouvert = Open(name);
            Debug.Log("[BBBUI2] " + RevenuTag + " screen=" + name + " statut=" + (reouvert ? "rouvert-au-dessus-du-contexte" : "refus")
                + " contexte=" + frontiere.ScreenName + " ouverts=" + OpenCount);
            return reouvert;
        }

        bool revenu = DepilerJusqua(screen, name);
        Debug.Log("[BBBUI2] " + RevenuTag + " screen=" + name + " statut=" + (revenu ? "revenu" : "refus")
            + " ouverts=" + OpenCount);
        return revenu;
    }

    private static bool ContratDeBasculeTenu(UI2MenuBase cible)
    {
        int frontiere = RangDuPlancherDeNavigation();
        if (frontiere < 0)
            return true;
        int rang = RangDansLaPile(cible);
        // The target must be the top, at most one rank above the floor. A target resumed deeper
        // than that still gets normalised.
        return rang >= 0 && rang == OpenCount - 1
            && rang <= frontiere + 1;
    }

    private static bool DepilerJusqua(UI2MenuBase cible, string name)
    {
        // The attempt budget is the open count plus one. Every close must lower the top, so a
        // close that fails to would otherwise loop forever.
        for (int tentative = OpenCount + 1; tentative > 0 && IsScreenOpen(cible)
            && SommetUI2() != cible; tentative--)
        {
            UI2MenuBase sommet = SommetUI2();
            // A top that is not a UI2 screen cannot be closed from here, so unstacking stops
            // rather than popping a screen it does not own.
            if (sommet == null)
            {
                Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                    + " detail=depilage-bloque cause=frontiere-legacy sommet=(non-ui2)"
                    + " consequence=bascule-abandonnee");
                return false;
            }
            if (!FermerLeSommetJusquAuBout(sommet))
            {
                Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                    + " detail=depilage-bloque sommet=" + sommet.ScreenName
                    + " consequence=bascule-abandonnee");
                return false;
            }
        }
        return SommetUI2() == cible;
    }

    private static bool NormaliserPourUneBascule(string name)
    {
        int frontiere = RangDuPlancherDeNavigation();
        if (frontiere < 0)
            return true;

        for (int tentative = OpenCount + 1; tentative > 0; tentative--)
        {
            UI2MenuBase sommet = SommetUI2();
            if (sommet == null)
            {
                Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                    + " detail=normalisation-sommet-non-ui2 cause=frontiere-legacy sommet=(non-ui2)"
                    + " consequence=bascule-refusee-frontiere-legacy");
                return false;
            }
            int rang = RangDansLaPile(sommet);
            // The top is at or below the navigation floor, or is a navigation tab just above it.
            // Either is the layout a switch expects.
            if (rang <= frontiere)
                return true;
            if (rang == frontiere + 1 && sommet.EstUnOngletDeNavigation)
                return true;

            if (!FermerLeSommetJusquAuBout(sommet))
            {
                Debug.LogWarning("[BBBUI2] " + AlreadyOpenTag + " screen=" + name + " forme=bascule"
                    + " detail=normalisation-bloquee sommet=" + sommet.ScreenName
                    + " consequence=bascule-abandonnee");
                return false;
            }
        }
        // The budget ran out: succeed only if the top ended within one rank above the floor.
        return SommetUI2() != null && RangDansLaPile(SommetUI2()) <= frontiere + 1;
    }

    private static bool FermerLeSommetJusquAuBout(UI2MenuBase avant)
    {
        // A hub closed without an exit is already gone. Otherwise the exit is finished at once so
        // the next iteration sees the new top.
        if (FermerUnHubSansSortie(avant))
            return SommetUI2() != avant;
        CloseTop();
        UI2Transitions.TerminerLaSortieEnCours();
        return SommetUI2() != avant;
    }

    /// <summary>
    /// Ferme sans jouer sa sortie un hub qui se cache, lorsqu'il est au sommet
    /// pendant un dépilage et qu'aucune transition n'est en vol.
    /// </summary>
    private static bool FermerUnHubSansSortie(UI2MenuBase avant)
    {
        if (!HubsSansSortieAuDepilage)
            return false;
        if (avant == null || !avant.EstUnHubQuiSeCache
            || UI2Transitions.SortiesDiffereesPourLesBancs)
            return false;
        // Skipped while any transition or ghost is in flight, so an animated exit is never cut
        // short.
        if (UI2Transitions.UneTransitionEstEnVol || UI2Transitions.FantomesEnVol > 0
            || SommetUI2() != avant)
            return false;
        // Le son de fermeture est joué quand même, sans animation.
        UI2Sons.FermetureDEcran(avant);
        HubsFermesSansSortie++;
        FermerMaintenant(avant);
        return true;
    }

    /// <summary>Hubs fermés sans sortie par le dépilage.</summary>
    public static int HubsFermesSansSortie { get; private set; }

    private static int RangDeLaRacineDeNavigation()
    {
        for (int rang = 0; rang < openScreens.Count; rang++)
        {
            UI2MenuBase ecran = openScreens[rang];
            if (ecran != null && ecran.EstLaRacineDeLaNavigation)
                return rang;
        }
        return -1;
    }

    private static int RangDuPlancherDeNavigation()
    {
        int racine = RangDeLaRacineDeNavigation();
        if (racine < 0)
            return racine;

        // Searched from the top down, so the highest surviving screen above the root becomes the
        // floor. With none, the root itself is the floor.
        for (int rang = openScreens.Count - 1; rang > racine; rang--)
        {
            UI2MenuBase ecran = openScreens[rang];
            if (ecran != null && ecran.SurvitALaNavigation)
                return rang;
        }
        return racine;
    }

    /// <summary>Redirige une bascule avant le dépilage UI2.</summary>
    public static System.Func<string, bool> BasculerHook { get; set; }

    /// <summary>True while the screen is somewhere on the open stack.</summary>
    public static bool IsScreenOpen(UI2MenuBase screen)
    {
        return screen != null && openScreens.Contains(screen);
    }


    /// <summary>
    /// Where an open screen sits in the stack, from the bottom (0).
    /// -1 when it is not open.
    /// </summary>
    public static int RangDansLaPile(UI2MenuBase screen)
    {
        return screen == null ? -1 : openScreens.IndexOf(screen);
    }

    /// <summary>Open screen at a rank, or null outside the stack.</summary>
    public static UI2MenuBase EcranOuvertAuRang(int rang)
    {
        return rang >= 0 && rang < openScreens.Count ? openScreens[rang] : null;
    }

    /// <summary>Compteur de génération du recouvrement visuel, incrémenté à chaque
    /// changement de pile ou de mise en page des pièces relevées.</summary>
    public static int RevisionVisuelle { get; private set; }

    /// <summary>Note que le recouvrement visuel a pu changer.</summary>
    public static void InvaliderRecouvrement() { RevisionVisuelle++; }

    /// <summary>
    /// Indique si l'un des écrans ouverts au-dessus de <paramref name="hote"/> a une
    /// pièce graphique active qui chevauche la zone avec un alpha combiné (avec les
    /// CanvasGroup) d'au moins <see cref="OpaciteMinimaleDUneSurcouche" />.
    /// Répond vrai quand l'hôte n'est pas ouvert ou que la zone est vide.
    /// </summary>
    public static bool UneSurcoucheRecouvre(UI2MenuBase hote, RectTransform zone)
    {
        int rang = RangDansLaPile(hote);
        if (rang < 0 || zone == null)
            return true;

        Rect mienne = BoiteMonde(zone);
        // A zero-area zone counts as covered, so callers treat a collapsed zone as not visible.
        if (mienne.width <= 0f || mienne.height <= 0f)
            return true;
        // When the host paints late through the modal layer, pieces painted by that layer sit
        // under it visually and are skipped.
        bool veneerLaCouche = UI2CoucheModale.PeintureTardiveSansTraversee(hote.transform);

        for (int i = rang + 1; i < openScreens.Count; i++)
        {
            UI2MenuBase autreEcran = openScreens[i];
            if (autreEcran == null || !autreEcran.isActiveAndEnabled)
                continue;

            // A new list per screen allocates on every query. PlanDeRecouvrement reuses a buffer
            // for repeated queries.
            List<Graphic> graphes = new List<Graphic>();
            autreEcran.GetComponentsInChildren(false, graphes);
            UI2CoucheModale.AjouterPiecesDeplacees(autreEcran, graphes);
            for (int j = 0; j < graphes.Count; j++)
            {
                Graphic piece = graphes[j];
                if (piece == null || !piece.enabled || !mienne.Overlaps(BoiteMonde(piece.rectTransform)))
                    continue;

                // Une pièce peinte par la couche modale ne recouvre pas l'hôte.
                if (veneerLaCouche && UI2CoucheModale.EstPeinteParLaCouche(piece))
                    continue;
                if (AlphaEfficace(piece, autreEcran) >= OpaciteMinimaleDUneSurcouche)
                    return true;
            }
        }
        return false;
    }

    /// <summary>Alpha combiné d'un graphe visuel : son propre alpha multiplié par l'alpha
    /// de chacun des CanvasGroup actifs englobants, jusqu'à la surcouche (incluse). Un
    /// CanvasGroup avec ignoreParentGroups arrête la multiplication.</summary>
    public static float AlphaEfficace(Graphic piece, UI2MenuBase surcouche)
    {
        if (piece == null) return 0f;

        float alpha = piece.color.a;
        Transform bornePhysique = surcouche != null ? surcouche.transform : null;
        // Walks from the piece up to the overlay screen inclusive. Example: piece alpha 0.5 under
        // groups of alpha 0.4 and 0.5 gives 0.5 × 0.4 × 0.5 = 0.1, which still counts against the
        // 0.05 floor.
        for (Transform noeud = piece.transform;
             noeud != null;
             noeud = noeud.parent)
        {
            CanvasGroup groupe;
            if (noeud.TryGetComponent(out groupe) && groupe.enabled)
            {
                alpha *= groupe.alpha;
                if (groupe.ignoreParentGroups)
                    break;
            }
            // The walk stops at the overlay screen, so CanvasGroups above it never dim the piece.
            // With a null overlay the walk goes on to the root.
            if (noeud == bornePhysique)
                break;
        }
        return alpha;
    }

    private static Rect BoiteMonde(RectTransform rect)
    {
        if (rect == null)
            return default;

        // The corners are 0 bottom-left and 2 top-right in world space. Sharing one array means
        // this is not reentrant, which holds on the main thread.
        rect.GetWorldCorners(coinsPartages);
        return Rect.MinMaxRect(coinsPartages[0].x, coinsPartages[0].y,
            coinsPartages[2].x, coinsPartages[2].y);
    }

    /// <summary>
    /// L'écran ouvert le plus haut dont le <see cref="UI2MenuBase.fond"/> peut
    /// servir de fond partagé, ou null.
    /// </summary>
    public static UI2MenuBase FondDeLaPile()
    {
        for (int i = openScreens.Count - 1; i >= 0; i--)
        {
            UI2MenuBase ecran = openScreens[i];
            if (ecran == null || ecran.fond == null)
                continue;

            if (UI2DecorDeMenu.FondPortable(
                    ecran.fond.sprite != null,
                    ecran.fondEstUnAplat,
                    UI2Transitions.AlphaDAuthoringDuVoile(ecran)))
                return ecran;
        }
        return null;
    }

    /// <summary>Redirects closing the top screen instead of popping the <c>UIManager</c>.</summary>
    public static System.Action CloseTopHook { get; set; }

    /// <summary>Close the top screen, playing its exit when it has one.</summary>
    public static void CloseTop()
    {
        // Une sortie déjà en vol est terminée, et cela tient lieu de fermeture.
        if (UI2Transitions.TerminerLaSortieEnCours())
            return;
        UI2MenuBase sommet = SommetUI2();
        // When an exit plays, the pop is deferred into its completion callback. Otherwise the pop
        // happens now.
        if (sommet != null && UI2Transitions.JouerLaSortie(
            sommet, () => FermerMaintenant(sommet)))
        {
            return;
        }
        FermerMaintenant(sommet);
    }

    /// <summary>
    /// Ferme le sommet puis exécute une action — après la sortie jouée, ou
    /// de manière synchrone sinon.
    /// </summary>
    public static void FermerLeSommetPuis(System.Action apres)
    {
        // Une sortie déjà en vol est terminée ; l'action suit aussitôt.
        if (UI2Transitions.TerminerLaSortieEnCours())
        {
            apres?.Invoke();
            return;
        }

        UI2MenuBase sommet = SommetUI2();
        bool pendantLaSortie = true;
        // JouerLaSortie may run the close callback synchronously, before it returns. The flag
        // postpones apres until the in-flight exit is finished, so apres never runs inside the
        // transition call.
        bool popAuGeste = false;
        if (sommet != null && UI2Transitions.JouerLaSortie(sommet, () =>
        {
            FermerMaintenant(sommet);
            // Fermé pendant l'appel même : l'action est exécutée juste après.
            if (pendantLaSortie)
            {
                popAuGeste = true;
                return;
            }
            apres?.Invoke();
        }))
        {
            // Cleared once JouerLaSortie returns, so a later asynchronous callback runs apres
            // itself.
            pendantLaSortie = false;
            if (popAuGeste)
            {
                UI2Transitions.TerminerLaSortieEnCours();
                apres?.Invoke();
            }
            return;
        }
        pendantLaSortie = false;
        FermerMaintenant(sommet);
        apres?.Invoke();
    }

    /// <summary>The screen on top of the stack, or null.</summary>
    public static UI2MenuBase SommetOuvert()
    {
        return SommetUI2();
    }

    /// <summary>
    /// Sommet de la pile après exclusion des écrans en sortie.
    /// </summary>
    public static UI2MenuBase SommetQuiReste()
    {
        UI2MenuBase sommet = SommetUI2();
        if (sommet == null || !UI2Transitions.EstEnSortie(sommet))
            return sommet;

        for (int rang = openScreens.Count - 1; rang >= 0; rang--)
        {
            UI2MenuBase ecran = openScreens[rang];
            // Walks down for the highest screen not leaving. The top was already known to be
            // leaving.
            if (ecran != null && !ReferenceEquals(ecran, sommet) && !UI2Transitions.EstEnSortie(ecran))
                return ecran;
        }
        return null;
    }

    private static UI2MenuBase SommetUI2()
    {
        if (!Singleton<UIManager>.InstanceExists)
            return null;
        return Singleton<UIManager>.Instance.GetCurrentMenu() as UI2MenuBase;
    }

    private static void FermerMaintenant(UI2MenuBase attendu)
    {
        // The hook stands in for the whole pop, including the top check below.
        System.Action hook = CloseTopHook;
        if (hook != null)
        {
            hook();
            return;
        }
        if (!Singleton<UIManager>.InstanceExists)
            return;

        // The deferred pop only removes the screen that started the exit. If another screen took
        // the top meanwhile, popping would close the wrong one.
        if (attendu != null && Singleton<UIManager>.Instance.GetCurrentMenu() != attendu)
        {
            // Le sommet a changé pendant la sortie : le pop différé est abandonné.
            Debug.LogWarning("[BBBUI2] UI2_TRANSITION_SORTIE_ORPHELINE screen="
                + attendu.ScreenName
                + " consequence=pop-differe-abandonne (le sommet a change pendant la sortie)");
            return;
        }

        Singleton<UIManager>.Instance.PopMenu(true);
    }

    /// <summary>
    /// Ouvre un écran registré en modale, par-dessus la pile.
    /// </summary>
    public static bool OpenModal(string name)
    {
        return Open(name, asModal: true);
    }

    /// <summary>Indique si, de l'écran donné jusqu'à l'avant-dernier de la pile, un
    /// écran est inactif ou caché.</summary>
    public static bool EstRecouvertParUnEcranPlein(UI2MenuBase ecran)
    {
        int rang = RangDansLaPile(ecran);
        if (rang < 0)
            return false;


        for (int i = rang; i < openScreens.Count - 1; i++)
        {
            UI2MenuBase au_dessus = openScreens[i];
            if (au_dessus == null)
                continue;

            // The top screen itself is excluded by the bound.
            if (!au_dessus.gameObject.activeSelf || au_dessus.EstCache)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Amène un écran registré au sommet en modale : no-op s'il y est déjà, ouverture
    /// modale s'il n'est pas ouvert, sinon retrait de la pile puis réouverture modale.
    /// </summary>
    public static bool RamenerAuSommetEnModale(string name)
    {
        UI2Transitions.TerminerLaSortieEnCours();

        UI2MenuBase screen = Get(name);
        if (screen == null)
        {
            Debug.LogError("[BBBUI2] " + UnknownScreenTag + " screen=" + name + " forme=ramener-au-sommet"
                + " known=" + Count + " consequence=aucune-ouverture");
            return false;
        }
        if (SommetUI2() == screen)
            return true;
        if (!IsScreenOpen(screen))
            return Open(name, asModal: true);

        if (!Singleton<UIManager>.InstanceExists || !Singleton<UIManager>.Instance.RetirerDeLaPile(screen))
        {
            Debug.LogWarning("[BBBUI2] " + RameneeAuSommetTag + " screen=" + name + " statut=refus"
                + " detail=retrait-impossible consequence=ecran-toujours-enterre");
            return false;
        }
        bool ouvert = Open(name, asModal: true);
        Debug.Log("[BBBUI2] " + RameneeAuSommetTag + " screen=" + name + " statut=" + (ouvert ? "ramene" : "refus")
            + " ouverts=" + OpenCount);
        return ouvert;
    }

    // Called by a screen's open/close handlers. The first screen to open arms
    // the companions and, when no carrier holds it yet, the pointer.
    internal static void NotifyScreenOpened(UI2MenuBase screen)
    {
        if (screen == null || openScreens.Contains(screen))
            return;

        UI2TelemetrieAccroches.EcranOuvert(screen, SommetOuvert());
        UI2TraceAffichage.EcranOuvert(screen);
        // Added after the telemetry call, so SommetOuvert there still reports the previous top.
        openScreens.Add(screen);
        InvaliderRecouvrement();
        // Armed only on the transition from zero to one open screen, and disarmed symmetrically at
        // zero. A pointer carrier keeps the pointer armed past the last screen.
        if (openScreens.Count == 1)
        {
            ArmerLesCompagnonsDEcran(true);
            if (porteursDuPointeur.Count == 0)
                ArmerLeCrochetDuPointeur(true);
        }
        UI2ContenuRetire.RejouerLesAvisEnAttente("ecran-ouvert");

        // Un écran d'attente ou un overlay de jeu ne compte pas comme ouverture.
        if (!screen.EstUnEcranDAttente && !screen.EstUnOverlayDeJeu)
            UI2GabaritsDeCreations.NoterUneOuverture();
    }

    internal static void NotifyScreenClosed(UI2MenuBase screen)
    {
        if (screen == null)
            return;

        UI2GabaritsDeCreations.FermetureDEcran(screen);
        UI2TraceAffichage.EcranFerme(screen);
        // A screen that was not recorded as open changes nothing, so a double close cannot disarm
        // twice. Its trace and template hooks above still run.
        if (!openScreens.Remove(screen))
            return;
        InvaliderRecouvrement();

        if (openScreens.Count == 0)
        {
            ArmerLesCompagnonsDEcran(false);
            if (porteursDuPointeur.Count == 0)
                ArmerLeCrochetDuPointeur(false);
        }
    }

    /// <summary>
    /// Bring up the companions of the screens — <see cref="UI2Peripherique"/>,
    /// <see cref="UI2ClavierMobile"/>, the mobile resume, the focus cursor and the
    /// persistent background — with the first open, and stand them down with the last.
    /// </summary>
    private static void ArmerLesCompagnonsDEcran(bool armed)
    {
        try
        {
            if (armed)
            {
                UI2Peripherique.EnsureInstance();
                if (UI2ClavierMobile.Servi)
                    UI2ClavierMobile.EnsureInstance();
                if (UI2RepriseMobile.Servi)
                    UI2RepriseMobile.EnsureInstance();
            }
            UI2FocusCursor.SetArmed(armed);
            UI2FondPersistant.SetArmed(armed);
        }
        catch (System.Exception exception)
        {
            Debug.LogError("[BBBUI2] UI2_FOCUS_CURSOR_ARMING_FAILED armed=" + armed
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
        }
    }

    private static void ArmerLeCrochetDuPointeur(bool armed)
    {
        System.Action<bool> hook = pointerArmingHook;
        if (hook == null)
            return;
        // Arming failures are logged and swallowed so the stack bookkeeping has already completed.
        try { hook(armed); }
        catch (System.Exception exception)
        {
            Debug.LogError("[BBBUI2] UI2_POINTER_ARMING_FAILED armed=" + armed
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
        }
    }

    /// <summary>
    /// Default pointer arming : drives the <see cref="UI2PointerDriver"/>, created
    /// on arming and only looked up on disarming.
    /// </summary>
    private static void DefaultPointerArming(bool armed)
    {
        // Outside play mode there is nothing to drive.
        if (!Application.isPlaying)
            return;

        // Disarming only looks up the driver, so a release with no driver never creates one.
        UI2PointerDriver driver = armed
            ? UI2PointerDriver.EnsureInstance()
            : UI2PointerDriver.Instance;

        if (driver != null)
            driver.SetActive(armed);
    }

    /// <summary>Test seam.</summary>
    public static void Clear()
    {
        screens.Clear();
        openScreens.Clear();
        porteursDuPointeur.Clear();
        InvaliderRecouvrement();
        pointerArmingHook = DefaultPointerArming;
        CloseTopHook = null;
        BasculerHook = null;
        UI2Transitions.ResetForTests();
        UI2Focus.ReinitialiserPourTests();
        UI2FocusCursor.ResetForTests();
        UI2FondPersistant.ResetForTests();
        UI2CoucheInfobulle.ReinitialiserPourTests();
    }

    // Registered screens by name.
    private static readonly Dictionary<string, UI2MenuBase> screens = new();

    // Screens currently on the stack, bottom first.
    private static readonly List<UI2MenuBase> openScreens = new();

    private static System.Action<bool> pointerArmingHook = DefaultPointerArming;
    // One entry per carrier holding the pointer.
    private static readonly List<Object> porteursDuPointeur = new List<Object>();

    /// <summary>Interrupteur de la fermeture sans sortie des hubs qui se cachent au
    /// dépilage (<see cref="FermerUnHubSansSortie"/>).</summary>
    public static bool HubsSansSortieAuDepilage = true;

    // Reusable scratch array for world corners.
    private static readonly Vector3[] coinsPartages = new Vector3[4];

    /// <summary>
    /// Le plan de recouvrement d'un écran : les pièces graphiques des écrans ouverts
    /// au-dessus de lui, relevées une fois avec leurs CanvasGroup, puis interrogées
    /// zone par zone.
    /// </summary>
    internal sealed class PlanDeRecouvrement
    {
        /// <summary>
        /// A graphic, plus the CanvasGroups found from it up to its screen, nearest first.
        /// </summary>
        private struct Piece
        {
            public Graphic graphique;
            public CanvasGroup[] groupes;
        }

        private readonly List<Piece> pieces = new List<Piece>();
        private readonly List<Graphic> tampon = new List<Graphic>();
        private readonly List<CanvasGroup> groupes = new List<CanvasGroup>();
        private bool hoteAbsent;

        /// <summary>
        /// Surveys the pieces of every active screen above the host once. Recouvre then tests each
        /// zone against that list without walking the hierarchy again. The survey must be taken
        /// again after the stack changes.
        /// </summary>
        public void Relever(UI2MenuBase hote)
        {
            pieces.Clear();
            int rang = RangDansLaPile(hote);
            hoteAbsent = rang < 0;
            if (hoteAbsent)
                return;

            bool veneerLaCouche =
                UI2CoucheModale.PeintureTardiveSansTraversee(hote.transform);
            for (int i = rang + 1; i < openScreens.Count; i++)
            {
                UI2MenuBase autreEcran = openScreens[i];
                if (autreEcran == null || !autreEcran.isActiveAndEnabled)
                    continue;

                autreEcran.GetComponentsInChildren(false, tampon);
                UI2CoucheModale.AjouterPiecesDeplacees(autreEcran, tampon);
                for (int j = 0; j < tampon.Count; j++)
                {
                    Graphic graphique = tampon[j];
                    if (graphique == null)
                        continue;
                    if (veneerLaCouche && UI2CoucheModale.EstPeinteParLaCouche(graphique))
                        continue;

                    // Unregistering first keeps the callback to one registration per graphic, so
                    // taking a survey again never stacks duplicate invalidations.
                    graphique.UnregisterDirtyLayoutCallback(UI2Menus.InvaliderRecouvrement);
                    graphique.RegisterDirtyLayoutCallback(UI2Menus.InvaliderRecouvrement);

                    groupes.Clear();
                    for (Transform noeud = graphique.transform;
                         noeud != null;
                         noeud = noeud.parent)
                    {
                        CanvasGroup groupe;
                        if (noeud.TryGetComponent(out groupe))
                            groupes.Add(groupe);
                        // The walk stops at the overlay screen itself, so groups on the screen
                        // root count but groups above it do not.
                        if (noeud == autreEcran.transform)
                            break;
                    }
                    // The groups are copied out with ToArray because the shared list is cleared
                    // and refilled for the next piece.
                    pieces.Add(new Piece { graphique = graphique, groupes = groupes.ToArray() });
                }
            }
        }

        public bool Recouvre(RectTransform zone)
        {
            // An absent host or a missing zone counts as covered, the same answer
            // UneSurcoucheRecouvre gives.
            if (hoteAbsent || zone == null)
                return true;

            Rect mienne = BoiteMonde(zone);
            if (mienne.width <= 0f || mienne.height <= 0f)
                return true;

            for (int i = 0; i < pieces.Count; i++)
            {
                Piece piece = pieces[i];
                Graphic graphique = piece.graphique;
                // isActiveAndEnabled is checked at query time because the survey may be older than
                // the last activation change.
                if (graphique == null || !graphique.isActiveAndEnabled
                    || !mienne.Overlaps(BoiteMonde(graphique.rectTransform)))
                    continue;

                float alpha = graphique.color.a;
                // The groups run from the piece upward, so an ignoreParentGroups group stops the
                // product before any group above it. A disabled group is skipped but does not stop
                // the walk.
                for (int j = 0; j < piece.groupes.Length; j++)
                {
                    CanvasGroup groupe = piece.groupes[j];
                    if (groupe == null || !groupe.enabled)
                        continue;
                    alpha *= groupe.alpha;
                    if (groupe.ignoreParentGroups)
                        break;
                }
                if (alpha >= OpaciteMinimaleDUneSurcouche)
                    return true;
            }
            return false;
        }
    }
}
}
