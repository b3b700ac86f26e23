/*
 * Decides whether a haptic pulse may be issued and routes it by platform. Demander checks the
 * pulse, the platform, the vibration setting and a minimum spacing since the last accepted pulse,
 * then records the time. It hands the pulse to the Android routine or to the iOS routine via
 * OrdreIosDe, or, in the editor, appends a description to a bounded journal. ConstanteAndroid and
 * OrdreIosDe are pure mappings that can be checked without a device. The journal and the
 * last-pulse time are static state shared by every caller until ViderLeJournal resets them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CaldeVik.TouchControls
{
    /// <summary>Une impulsion <b>par intention</b> : chaque site gameplay l'exprime en clair.</summary>
    public enum Impulsion
    {
        Aucune,
        Legere,
        Nette,
        Lourde,
        Selection,
        Succes,
        Erreur,
    }

    public enum PlateformeHaptique
    {
        Aucune,
        Editeur,
        Android,
        Ios,
    }

    /// <summary>Famille d'effet iOS.</summary>
    public enum GenerateurIos
    {
        Aucun,
        Impact,
        Selection,
        Notification,
    }

    /// <summary>
    /// Ordre iOS pur et testable : la famille de générateur et son style.
    /// </summary>
    public readonly struct OrdreIos
    {
        public readonly GenerateurIos Generateur;
        public readonly int Style;

        public OrdreIos(GenerateurIos generateur, int style)
        {
            Generateur = generateur;
            Style = style;
        }

        public override string ToString()
            => Generateur == GenerateurIos.Aucun ? "rien" : $"{Generateur}({Style})";
    }

    /// <summary>
    /// Haptique tactile de plateforme : Android et iOS jouent l'effet, l'éditeur le
    /// consigne dans un journal. Toute autre plateforme : aucun effet, aucun appel.
    /// </summary>
    public static class HaptiqueNatif
    {
        /// <summary>Écart minimal, en secondes, entre deux impulsions jouées.</summary>
        public const float IntervalleMinimal = 0.06f;

        public const int AndroidLongPress = 0;
        public const int AndroidVirtualKey = 1;
        public const int AndroidKeyboardTap = 3;
        public const int AndroidClockTick = 4;
        public const int AndroidConfirm = 16;
        public const int AndroidReject = 17;

        /// <summary>Niveau d'API à partir duquel CONFIRM et REJECT existent.</summary>
        public const int AndroidApiConfirmReject = 30;

        public const int IosImpactLight = 0;
        public const int IosImpactMedium = 1;
        public const int IosImpactHeavy = 2;
        public const int IosImpactSoft = 3;
        public const int IosImpactRigid = 4;

        public const int IosNotificationSuccess = 0;
        public const int IosNotificationWarning = 1;
        public const int IosNotificationError = 2;

        public const int TailleDuJournal = 32;

        /// <summary>
        /// Holds at most TailleDuJournal entries because Journaliser drops the oldest before
        /// adding.
        /// </summary>
        static readonly List<string> _journal = new List<string>(TailleDuJournal);
        /// <summary>
        /// A value of -1 means no pulse has been accepted yet, which DoitJouer treats as always
        /// allowed.
        /// </summary>
        static float _derniere = -1f;

        public static IReadOnlyList<string> Journal => _journal;

        public static PlateformeHaptique Plateforme(RuntimePlatform runtime, bool editeur)
        {
            // The editor flag wins over the runtime value, so running in the editor gives Editeur
            // whatever platform is being targeted.
            if (editeur)
            {
                return PlateformeHaptique.Editeur;
            }

            return runtime switch
            {
                RuntimePlatform.IPhonePlayer => PlateformeHaptique.Ios,
                RuntimePlatform.Android => PlateformeHaptique.Android,
                _ => PlateformeHaptique.Aucune,
            };
        }

        public static PlateformeHaptique PlateformeCourante
            => Plateforme(Application.platform, Application.isEditor);

        /// <summary>Constante d'effet Android pour l'impulsion, ou -1 si aucune.</summary>
        public static int ConstanteAndroid(Impulsion impulsion, int api)
        {
            // Below API 30, Succes falls back to the VirtualKey constant and Erreur to the
            // LongPress constant. For example, api 29 with Erreur returns AndroidLongPress, while
            // api 30 returns AndroidReject. Aucune, or any unlisted value, returns -1.
            bool confirmRejectDisponibles = api >= AndroidApiConfirmReject;

            switch (impulsion)
            {
                case Impulsion.Legere:
                    return AndroidKeyboardTap;
                case Impulsion.Nette:
                    return AndroidVirtualKey;
                case Impulsion.Lourde:
                    return AndroidLongPress;
                case Impulsion.Selection:
                    return AndroidClockTick;
                case Impulsion.Succes:
                    return confirmRejectDisponibles ? AndroidConfirm : AndroidVirtualKey;
                case Impulsion.Erreur:
                    return confirmRejectDisponibles ? AndroidReject : AndroidLongPress;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Selection carries style 0 because that generator has no style. Aucune and unlisted
        /// values give the Aucun generator, which ToString prints as "rien".
        /// </summary>
        public static OrdreIos OrdreIosDe(Impulsion impulsion)
        {
            switch (impulsion)
            {
                case Impulsion.Legere:
                    return new OrdreIos(GenerateurIos.Impact, IosImpactLight);
                case Impulsion.Nette:
                    return new OrdreIos(GenerateurIos.Impact, IosImpactRigid);
                case Impulsion.Lourde:
                    return new OrdreIos(GenerateurIos.Impact, IosImpactHeavy);
                case Impulsion.Selection:
                    return new OrdreIos(GenerateurIos.Selection, 0);
                case Impulsion.Succes:
                    return new OrdreIos(GenerateurIos.Notification, IosNotificationSuccess);
                case Impulsion.Erreur:
                    return new OrdreIos(GenerateurIos.Notification, IosNotificationError);
                default:
                    return new OrdreIos(GenerateurIos.Aucun, 0);
            }
        }

        public static bool DoitJouer(Impulsion impulsion, PlateformeHaptique plateforme, bool reglage, float maintenant, float derniere)
        {
            // Any of these three conditions refuses the pulse before timing is even considered.
            if (impulsion == Impulsion.Aucune || plateforme == PlateformeHaptique.Aucune || !reglage)
            {
                return false;
            }

            // Example: with the last pulse at 1.00 s, a request at 1.03 s is refused (0.03 <
            // 0.06), and one at 1.10 s is allowed.
            return derniere < 0f || maintenant - derniere >= IntervalleMinimal;
        }

        public static bool ReglageAllume()
        {
            // Returns false when no SettingsManager instance exists or it has no GameOptions, so
            // missing settings mean no vibration.
            return Singleton<SettingsManager>.InstanceExists
                   && Singleton<SettingsManager>.Instance.GameOptions != null
                   && Singleton<SettingsManager>.Instance.GameOptions.vibrationEnabled;
        }

        public static bool Demander(Impulsion impulsion)
            => Demander(impulsion, PlateformeCourante, ReglageAllume(), Time.unscaledTime);

        public static bool Demander(Impulsion impulsion, PlateformeHaptique plateforme, bool reglage, float maintenant)
        {
            if (!DoitJouer(impulsion, plateforme, reglage, maintenant, _derniere))
            {
                return false;
            }

            // The time is stored only after the gate passes, so refused requests do not push the
            // next allowed moment later.
            _derniere = maintenant;

            switch (plateforme)
            {
                case PlateformeHaptique.Android:
                    JouerAndroid(impulsion);
                    break;
                case PlateformeHaptique.Ios:
                    JouerIos(OrdreIosDe(impulsion));
                    break;
                case PlateformeHaptique.Editeur:
                    Journaliser(impulsion);
                    break;
            }

            // True means the pulse was accepted and dispatched. In the editor, that only means it
            // was logged.
            return true;
        }

        public static string Decrire(Impulsion impulsion)
            => $"{impulsion} → Android {ConstanteAndroid(impulsion, AndroidApiConfirmReject)} / iOS {OrdreIosDe(impulsion)}";

        public static void ViderLeJournal()
        {
            _journal.Clear();
            // Clearing the time as well lets the very next request through without waiting for the
            // interval.
            _derniere = -1f;
        }

        static void Journaliser(Impulsion impulsion)
        {
            if (_journal.Count >= TailleDuJournal)
            {
                // At capacity, the oldest entry is removed first, so the journal keeps the most
                // recent 32.
                _journal.RemoveAt(0);
            }

            _journal.Add(Decrire(impulsion));
        }

        static void JouerAndroid(Impulsion impulsion)
        {
        }

        static void JouerIos(OrdreIos ordre)
        {
        }
    }
}
