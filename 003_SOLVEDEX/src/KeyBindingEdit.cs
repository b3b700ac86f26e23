using Rewired;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Fonctions pures qui modifient une configuration de commandes ; l'interface les utilise mais elles
/// n'ont pas besoin d'objets de l'interface vivante pour être jouées et vérifiées.</summary>
public static class KeyBindingEdit
{
    public const float ListenDuration = 5.0f;
    public const string ActionMoveHorizontal = "Move Horizontal";
    public const string ActionMoveVertical = "Move Vertical";
    public const string ActionDash = "Dash";
    public const string ActionSwipe = "Swipe";
    public const string ActionThrow = "Throw";
    public const string ActionBack = "Back";

    /// <summary>Assigne la touche demandée au sens donné de la commande sur l'un des deux claviers. Les
    /// conflits sont échangés ou repliés sur les touches d'usine ; rien n'est enregistré si les commandes
    /// s'en trouvent dégradées.</summary>
    public static bool BindNewKey(KeyBindings target, KeyBindings keyboardOne, KeyBindings keyboardTwo,
                                  string action, int axisContribution, KeyCode keyCode)
    {
        if (target == null || keyboardOne == null || keyboardTwo == null || keyCode == KeyCode.None) return false;
        if (target != keyboardOne && target != keyboardTwo) return false;
        if (ActionId(action) < 0) return false;

        KeyBindings editedOne = keyboardOne.Clone();
        KeyBindings editedTwo = keyboardTwo.Clone();
        // Editing switches both keyboards to custom bindings. Otherwise ToucheLibre would read the
        // factory keys of a map that now has explicit ones.
        editedOne.useCustomBindings = editedTwo.useCustomBindings = true;
        KeyBindings edited = target == keyboardOne ? editedOne : editedTwo;

        // Precedent is read from the original target, which the clones leave untouched. When the
        // command already had a key, the swap hands that key to whoever held the new one. When it
        // had none, there is nothing to swap, so holders of the new key fall back to their
        // defaults instead.
        KeyCode precedent = ReadBinding(target, action, axisContribution);
        if (precedent != KeyCode.None)
        {
            // Une touche déjà prise ailleurs devient simplement l'ancienne liaison : on l'échange entre les
            // deux actions au lieu d'ôter l'une des deux (l'action prise garderait autrement aucune touche).
            Echanger(editedOne, precedent, keyCode);
            Echanger(editedTwo, precedent, keyCode);
            Assigner(edited, action, axisContribution, keyCode);
        }
        else
        {
            Assigner(edited, action, axisContribution, keyCode);
            // This runs for both keyboards, each with its own map ID. The factory defaults are
            // looked up per keyboard, so player one and player two fall back to different keys.
            ReplierLesConflits(editedOne, editedTwo, editedOne, SettingsManager.Rewired_MapID_Keyboard_One, edited, action, axisContribution, keyCode);
            ReplierLesConflits(editedOne, editedTwo, editedTwo, SettingsManager.Rewired_MapID_Keyboard_Two, edited, action, axisContribution, keyCode);
        }
        // The edits are made on the clones, so a rejected edit leaves both originals unchanged.
        // CopyFrom then writes the result into the existing instances, so other holders of these
        // references see the change.
        if (!CommandesPasDegradees(keyboardOne, keyboardTwo, editedOne, editedTwo)) return false;

        keyboardOne.CopyFrom(editedOne);
        keyboardTwo.CopyFrom(editedTwo);
        return true;
    }

    /// <summary>
    /// Maps a single value for a swap: the new key becomes the old one, the old key becomes the new
    /// one, and anything else, including None, stays as it is. Applied to every field, this
    /// exchanges the two keys between whichever commands held them.
    /// </summary>
    private static KeyCode Echange(KeyCode valeur, KeyCode ancienne, KeyCode nouvelle)
        => valeur == KeyCode.None ? valeur : valeur == nouvelle ? ancienne : valeur == ancienne ? nouvelle : valeur;

    private static void Echanger(KeyBindings map, KeyCode ancienne, KeyCode nouvelle)
    {
        // The UI fields follow their action only while they still mirror it. These checks run
        // before the action fields are swapped, because afterwards the comparison would no longer
        // match. A UI key that has diverged from its action is left alone.
        if (map.UISubmit == map.Dash) map.UISubmit = Echange(map.UISubmit, ancienne, nouvelle);
        if (map.UICancel == map.Back) map.UICancel = Echange(map.UICancel, ancienne, nouvelle);
        if (map.UITabRight == map.Swipe) map.UITabRight = Echange(map.UITabRight, ancienne, nouvelle);
        if (map.UIRestore == map.Throw) map.UIRestore = Echange(map.UIRestore, ancienne, nouvelle);
        // The swap runs on every field of both keyboards. This way, a command on the other
        // keyboard that held the new key ends up with the old key instead of sharing it.
        map.MoveUp = Echange(map.MoveUp, ancienne, nouvelle);
        map.MoveDown = Echange(map.MoveDown, ancienne, nouvelle);
        map.MoveLeft = Echange(map.MoveLeft, ancienne, nouvelle);
        map.MoveRight = Echange(map.MoveRight, ancienne, nouvelle);
        map.Dash = Echange(map.Dash, ancienne, nouvelle);
        map.Swipe = Echange(map.Swipe, ancienne, nouvelle);
        map.Throw = Echange(map.Throw, ancienne, nouvelle);
        map.Back = Echange(map.Back, ancienne, nouvelle);
    }

    /// <summary>Une commande vide ou deux commandes sur la même touche rendent le jeu injouable : pas de
    /// direction où aller, ou tout qui part sur la même touche à l'interface.</summary>
    public static bool CommandesValides(KeyBindings un, KeyBindings deux)
    {
        CompterLesDefauts(un, deux, out int vides, out int doublons);
        return vides == 0 && doublons == 0;
    }

    /// <summary>Vrai quand la modification n'a rien dégradé : mêmes compteurs ou moins d'erreurs. Un
    /// clavier déjà hors service ne doit pas empêcher les commandes de l'autre de s'enregistrer.</summary>
    public static bool CommandesPasDegradees(KeyBindings avantUn, KeyBindings avantDeux, KeyBindings apresUn, KeyBindings apresDeux)
    {
        CompterLesDefauts(avantUn, avantDeux, out int videsAvant, out int doublonsAvant);
        CompterLesDefauts(apresUn, apresDeux, out int videsApres, out int doublonsApres);
        // Each counter is compared separately, so an edit that removes one empty command but adds
        // a duplicate is refused.
        return videsApres <= videsAvant && doublonsApres <= doublonsAvant;
    }

    private static void CompterLesDefauts(KeyBindings un, KeyBindings deux, out int vides, out int doublons)
    {
        vides = doublons = 0;
        HashSet<KeyCode> touchesVues = new HashSet<KeyCode>();
        // The set is shared across both keyboards. A key used once on each keyboard therefore
        // counts as one duplicate, and three uses count as two. Empty commands never count as
        // duplicates, and only essential empty ones are counted as empty.
        foreach (KeyBindings map in new[] { un, deux })
            foreach (Commande commande in Commandes)
            {
                KeyCode key = ReadBinding(map, commande.Action, commande.Axe);
                if (key == KeyCode.None)
                {
                    if (commande.Indispensable) vides++;
                }
                else if (!touchesVues.Add(key)) doublons++;
            }
    }

    /// <summary>Remet en route le clavier dont une commande indispensable est vide, quand sa touche d'usine
    /// est libre sur les deux claviers. Les autres commandes ne sont pas touchées ; rien n'est modifié si
    /// rien ne peut l'être.</summary>
    public static bool ReparerLesCommandesVides(KeyBindings un, KeyBindings deux)
    {
        bool corriges = ReparerUnClavier(un, deux, un, SettingsManager.Rewired_MapID_Keyboard_One);
        // The second call comes first in the || so that it always runs. Otherwise a repair on
        // keyboard one would short-circuit the repair of keyboard two.
        return ReparerUnClavier(un, deux, deux, SettingsManager.Rewired_MapID_Keyboard_Two) || corriges;
    }

    private static bool ReparerUnClavier(KeyBindings un, KeyBindings deux, KeyBindings map, int categorie)
    {
        // A keyboard still on factory bindings is skipped, because its defaults apply and there is
        // nothing to repair.
        if (map == null || !map.useCustomBindings) return false;
        bool corrige = false;
        foreach (Commande commande in Commandes)
        {
            if (!commande.Indispensable || ReadBinding(map, commande.Action, commande.Axe) != KeyCode.None) continue;
            KeyCode usine = ToucheDUsine(categorie, commande);
            if (usine == KeyCode.None || !ToucheLibre(un, deux, usine)) continue;
            // Passing false leaves the UI keys as they are; only the player action is refilled.
            Assigner(map, commande.Action, commande.Axe, usine, false);
            corrige = true;
        }
        return corrige;
    }

    private static KeyCode ToucheDUsine(int categorie, Commande commande)
    {
        // If TryToucheParDefautDuPole finds nothing, touche stays default (None), and callers
        // treat that as "no default".
        KeyCode touche = default;
        // An axis of 0, as used by buttons, maps to Positive.
        Pole pole = commande.Axe < 0 ? Pole.Negative : Pole.Positive;
        BindingsVivants.TryToucheParDefautDuPole(ActionId(commande.Action), categorie, pole, out touche);
        return touche;
    }

    private static bool ToucheLibre(KeyBindings un, KeyBindings deux, KeyCode touche)
    {
        KeyBindings[] claviers = { un, deux };
        for (int i = 0; i < claviers.Length; i++)
            foreach (Commande commande in Commandes)
            {
                // A keyboard without custom bindings is checked against its factory keys, since
                // those are the keys that are actually in effect.
                KeyCode utilisee = claviers[i] != null && claviers[i].useCustomBindings
                    ? ReadBinding(claviers[i], commande.Action, commande.Axe)
                    : ToucheDUsine(i == 0 ? SettingsManager.Rewired_MapID_Keyboard_One
                                          : SettingsManager.Rewired_MapID_Keyboard_Two, commande);
                if (utilisee == touche) return false;
            }
        return true;
    }

    private static void ReplierLesConflits(KeyBindings un, KeyBindings deux, KeyBindings map, int categorie,
                                           KeyBindings cible, string action, int axe, KeyCode touche)
    {
        foreach (Commande commande in Commandes)
        {
            // The command being assigned is skipped. For buttons (ID 2 and up) every entry of that
            // action is skipped. For axes, only the same direction is skipped, so the opposite
            // direction of the same axis can still lose its key, for example Left when Right takes
            // Left's key.
            if (map == cible && commande.Action == action
                && (ActionId(action) >= 2 || (commande.Axe > 0) == (axe > 0))) continue;
            if (ReadBinding(map, commande.Action, commande.Axe) != touche) continue;
            // La commande déchue reprend sa touche d'usine, mais seulement si elle est libre : deux
            // commandes sur une même touche dégradent tout, et c'est précisément le cas ici.
            KeyCode repli = ToucheDUsine(categorie, commande);
            // If the default is taken, the conflict is left in place, and CommandesPasDegradees
            // will then refuse the edit when it adds a duplicate.
            if (repli == KeyCode.None || !ToucheLibre(un, deux, repli)) continue;
            // The UI key moves along only if it was on the conflicting key, which keeps it
            // matching its action.
            if (commande.Action == ActionDash && map.UISubmit == touche) map.UISubmit = repli;
            if (commande.Action == ActionSwipe && map.UITabRight == touche) map.UITabRight = repli;
            if (commande.Action == ActionThrow && map.UIRestore == touche) map.UIRestore = repli;
            if (commande.Action == ActionBack && map.UICancel == touche) map.UICancel = repli;
            Assigner(map, commande.Action, commande.Axe, repli, false);
        }
    }

    /// <summary>
    /// The order matters: 0 and 1 are the axes and 2 is Dash. Indispensable (&lt;= 2) and
    /// ReplierLesConflits (&gt;= 2) both depend on these values. An unknown action returns -1,
    /// which also counts as essential.
    /// </summary>
    public static int ActionId(string action)
    {
        switch (action)
        {
            case ActionMoveHorizontal: return 0;
            case ActionMoveVertical: return 1;
            case ActionDash: return 2;
            case ActionSwipe: return 3;
            case ActionThrow: return 4;
            case ActionBack: return 5;
            default: return -1;
        }
    }

    /// <summary>
    /// When suivreInterface is true, the paired UI key follows the action. Internal fallbacks pass
    /// false so that UI keys they don't own stay as they are.
    /// </summary>
    private static void Assigner(KeyBindings target, string action, int axisContribution, KeyCode keyCode, bool suivreInterface = true)
    {
        switch (action)
        {
            case ActionDash:
                target.Dash = keyCode;
                if (suivreInterface) target.UISubmit = keyCode;
                break;
            case ActionSwipe:
                target.Swipe = keyCode;
                if (suivreInterface) target.UITabRight = keyCode;
                break;
            case ActionThrow:
                target.Throw = keyCode;
                if (suivreInterface) target.UIRestore = keyCode;
                break;
            case ActionBack:
                target.Back = keyCode;
                if (suivreInterface) target.UICancel = keyCode;
                break;
            case ActionMoveHorizontal:
                // A contribution of 0 or below selects the negative direction (Left or Down).
                if (axisContribution > 0) target.MoveRight = keyCode;
                else target.MoveLeft = keyCode;
                break;
            case ActionMoveVertical:
                if (axisContribution > 0) target.MoveUp = keyCode;
                else target.MoveDown = keyCode;
                break;
        }
    }

    /// <summary>Vide toute liaison fixée sur une touche donnée, pour qu'une touche ne commande qu'une action.
    /// Les commandes de l'interface se retrouvent ainsi vidées en même temps quand leur action est reprise.</summary>
    public static void RemoveKeyFromAllBindings(KeyBindings keyBindings, KeyCode keyCode)
    {
        if (keyBindings == null) return;
        if (keyBindings.Dash == keyCode) keyBindings.Dash = KeyCode.None;
        if (keyBindings.Swipe == keyCode) keyBindings.Swipe = KeyCode.None;
        if (keyBindings.Throw == keyCode) keyBindings.Throw = KeyCode.None;
        if (keyBindings.Back == keyCode) keyBindings.Back = KeyCode.None;
        if (keyBindings.MoveRight == keyCode) keyBindings.MoveRight = KeyCode.None;
        if (keyBindings.MoveLeft == keyCode) keyBindings.MoveLeft = KeyCode.None;
        if (keyBindings.MoveUp == keyCode) keyBindings.MoveUp = KeyCode.None;
        if (keyBindings.MoveDown == keyCode) keyBindings.MoveDown = KeyCode.None;
        if (keyBindings.UISubmit == keyCode) keyBindings.UISubmit = KeyCode.None;
        if (keyBindings.UICancel == keyCode) keyBindings.UICancel = KeyCode.None;
        if (keyBindings.UITabLeft == keyCode) keyBindings.UITabLeft = KeyCode.None;
        if (keyBindings.UITabRight == keyCode) keyBindings.UITabRight = KeyCode.None;
        if (keyBindings.UIRestore == keyCode) keyBindings.UIRestore = KeyCode.None;
    }

    public static KeyCode ReadBinding(KeyBindings keyBindings, string action, int axisContribution)
    {
        if (keyBindings == null) return KeyCode.None;
        switch (action)
        {
            case ActionDash: return keyBindings.Dash;
            case ActionSwipe: return keyBindings.Swipe;
            case ActionThrow: return keyBindings.Throw;
            case ActionBack: return keyBindings.Back;
            // Any value of 0 or below reads the negative direction.
            case ActionMoveHorizontal: return axisContribution > 0 ? keyBindings.MoveRight : keyBindings.MoveLeft;
            case ActionMoveVertical: return axisContribution > 0 ? keyBindings.MoveUp : keyBindings.MoveDown;
            default: return KeyCode.None;
        }
    }

    /// <summary>Un sens d'action joueur tel qu'il est listé par l'interface des commandes.</summary>
    public readonly struct Commande
    {
        public readonly string Action;
        public readonly int Axe;

        /// <summary>Un clavier sans au moins une de ces touches (déplacements et dash) ne permet plus de
        /// jouer.</summary>
        public bool Indispensable => ActionId(Action) <= 2;

        public Commande(string action, int axe = 0) { Action = action; Axe = axe; }
    }

    /// <summary>Les actions joueur de l'interface des commandes, chacune avec son sens.</summary>
    public static readonly Commande[] Commandes =
    {
        new Commande(ActionMoveVertical, 1),
        new Commande(ActionMoveVertical, -1),
        new Commande(ActionMoveHorizontal, -1),
        new Commande(ActionMoveHorizontal, 1),
        new Commande(ActionDash),
        new Commande(ActionSwipe),
        new Commande(ActionThrow),
        new Commande(ActionBack),
    };
}
