using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using System.Collections.Concurrent;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using SOLVEDEX.Online;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Replays;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Bootstrap;

namespace SOLVEDEX
{
    /// <summary>
    /// Roster de base livre au client : correspondance entre les anciennes
    /// identites des personnages et leurs slugs cote client.
    /// </summary>
    public static class SolvedexRosterDeBaseUnity
    {
        /// <summary>
        /// Keys are compared ordinally, so a legacy identity matches only with the exact same case
        /// and characters.
        /// </summary>
        private static readonly Dictionary<string, string> Slugs = new(StringComparer.Ordinal)
        {
            { "chr_06efeaad4f935c0382e719f0771e0875", "axolotl_rose" },
            { "chr_7c16dfc2b25c5b239f724a3db9e1aa8f", "cameleon_peintre" },
            { "chr_a87402997f0950848f937226bb646957", "blaireau_jardinier" },
            { "chr_89a0d9c84f7359e5bb524ec30bfc78bf", "narval_chevalier" },
            { "chr_91db8d20d35f5d57b20d09e9595e040a", "dragon_theiere" },
            { "chr_e4d97417bf61533cb23d73db237eea81", "golem_de_pierre" },
            { "chr_03f747d53dfb58c8a150ca8bf60532c2", "rhinoceros_forgeron" },
            { "chr_f4cb9cd5842f5c29b7210fc2a590d740", "souris_horlogere" },
            { "chr_7936354a0c255057ae0a1b73a936a3f4", "flan_caramel" },
            { "chr_9fd76c4f01d659bea4552b0d5c9e0be4", "herisson_crayons" },
            { "chr_178334203add5afeb2365903877a20a6", "salamandre_alchimiste" },
            { "chr_d9a62c18a22757ec85a6644ced6454ba", "zblorg_moufmouf" },
            { "chr_91effca5ca475b8cbc21e7d561e24c03", "capybara_pharaon" },
            { "chr_ceb97f96907c574d9f3d5772ee651c33", "loutre_boulangere" },
            { "chr_5f0f655faf3a5f26acf0a81d0fcee36d", "ecureuil_aviateur" },
            { "chr_8fda00b9454c57458efe6d618054280a", "paon_roue" },
            { "chr_0f188f94e663571bb65ac36cb920bad1", "petit_phare" },
            { "chr_bcdd75d3482759a2b37f20ff10c0f2ac", "bufflon_chapeau_conique" },
            { "chr_9cbbcab41c2e50799595c4badd012adc", "hippocampe_maharaja" },
            { "chr_0887b1a0ec715a958871f970ad6ee049", "araignee_couturiere" },
            { "chr_eb475023b58f51a0898f45049a3d7362", "crabe_violoniste" },
            { "chr_c6f3f3320b2a52e1ab8cd63faeb652a0", "flamant_rose" },
            { "chr_139099f70a36547bad498b297ec3d05e", "lama_poncho" },
            { "chr_035f99b81f38568e99884629f012a057", "taupe_detective" },
            { "chr_dbd115297e8a56a2a31f0c4a33bb1dee", "homard" },
            { "chr_e16d5fa86a2852d9b63d8e0493a03804", "ecrevisse_bleue" },
            { "chr_6d274e38e5045c0e84cbc05779adf95e", "scorpion" },
            { "chr_c0e6b3ec759a529a95fc25da12a2514e", "morse_capitaine_rouge" },
            { "chr_45ab8be9b98b599491af5f60a1bed2c7", "bouquetin_alpiniste" },
            { "chr_558a3a89f7b153a79cc361ce29c276b5", "petit_zebre" },
            { "chr_af03d28941385f0a95d93fc8f02c49ba", "demi_avocat" },
            { "chr_e94287b6f2de552b9e8591cd15731867", "vache_laitiere" },
            { "chr_03d2c1df46345ad3a7d723b8cfe173de", "mouton_tricoteur" },
            { "chr_42e4ec6125935087af90ca3f424335f7", "cygne_ballerine" },
            { "chr_02b5bd01fd1c54af8f3ed1c9612ea5f9", "tigre_judoka" },
            { "chr_d90a29b1ff685c9291c04db127ecd1ab", "montgolfiere" },
            { "chr_2787afbb25de5f6c9f15cea5f8f65129", "appareil_photo_soufflet" },
            { "chr_e786bff7ec6e54ccbc0fb948fffacfff", "girafe" },
            { "chr_bc398bbd41d1567ca6d3c28ccf3bc663", "fourmi" },
            { "chr_0d882007889d564ea5c9a4645fb61c24", "coccinelle" },
            { "chr_a14d72e3915456ecbd5b79761ea67436", "gorille" },
            { "chr_c3844d99e1665c7998ac74fcf88012db", "hippopotame_lavande" },
            { "chr_f5f49223ef045979b35811aa28350418", "croissant_dore" },
            { "chr_bb6f97d6b1de5c529cfb1b8f14afeb2d", "perroquet_ara" },
            { "chr_c3a96dd48aee5ae09e23a304461144da", "bonhomme_de_neige" },
            { "chr_ef9050f7f8fa53c6ad7634b11d302f4d", "phoque_explorateur" },
            { "chr_99a60fc5837f50de98f49e9c85b850cb", "faisan_dore" },
            { "chr_8afc51e36db155da94f786f45bd38c48", "donut_rose" },
            { "chr_bfc3c569e897570690f9eb765e0c6beb", "bebe_triceratops" },
            { "chr_6edf30467a735532a5ab9038cb63b52c", "the_aux_perles" },
            { "chr_41487dfe1ada501d9783ed722038296e", "licorne_arc_en_ciel" },
            { "chr_48aceba29eff51c7ae537dfd71a0dc3c", "papillon_monarque" },
            { "chr_36f361ba2d685631bc057d37314ef9a0", "kappa_concombre" },
            { "chr_9beb806790d350458ce9c817855f64cc", "locomotive_vapeur" },
            { "chr_42c8da45d5d85dd98ba2364e54085ee2", "panda_roux_pompier" },
            { "chr_77f21077a9635ef0af549421fbe4f212", "requin_marteau_bricoleur" },
            { "chr_3574eb8db419563daf1343c4319be176", "cochon_cuisinier" },
            { "chr_98436edf0cc258a08a23e68383bf282f", "morse_capitaine_marine" }
        };

        /// <summary>
        /// Returns false with slug set to null for a null or unknown identity; null is checked
        /// first because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static bool TrySlug(string ancienneIdentite, out string slug)
        {
            // The out parameter must be assigned on every path, including the null short-circuit.
            slug = null;
            return ancienneIdentite != null && Slugs.TryGetValue(ancienneIdentite, out slug);
        }

        /// <summary>
        /// An identity with no legacy mapping, including null, is returned unchanged, so callers
        /// can pass any identity through this.
        /// </summary>
        public static string IdentiteClient(string identite)
        {
            // For example, a key listed in the roster comes back as its slug, while "chr_unknown"
            // comes back as "chr_unknown".
            return TrySlug(identite, out var slug) ? slug : identite;
        }
    }
}
