using System;
using System.Collections.Generic;

/// <summary>
/// Textes montrés au joueur pour les issues d'une session en ligne, par clé et par langue. Le
/// français sert de repli, pour une langue sans table comme pour une clé inconnue de la langue.
/// </summary>
public static class OnlineUserMessages
{
    private static readonly Dictionary<string, string> francais = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "net_version_refusee", "Votre version du jeu n'est pas celle de la partie. Mettez le jeu à jour." },
        { "net_contenu_refuse", "Le contenu du jeu diffère de celui de la partie. Mettez le jeu à jour." },
        { "net_compte_deja_dans_la_partie", "Ce compte est déjà dans la partie." },
        { "net_admission_refusee", "La partie a refusé votre entrée." },
        { "net_pair_parti", "L'autre joueur a quitté la partie." },
        { "net_fin_de_partie", "La partie est terminée." },
        { "net_serveur_injoignable", "Le serveur de la partie est injoignable." },
        { "net_lobby_ferme", "Le salon a été fermé." },
        { "net_lobby_inactif", "Le salon a été fermé faute d'activité." },
        { "net_lobby_vide", "Le salon a été fermé : il était vide." },
        { "net_lobby_serveur_indisponible", "Le salon a été fermé : son serveur n'est plus disponible." },
        { "net_lobby_autres_partis", "Les autres joueurs ont quitté le salon." },
        { "net_lobby_hote_parti", "L'hôte a quitté le salon." },
        { "net_delai_depasse", "Le délai de connexion est dépassé." },
        { "net_connexion_perdue", "La connexion à la partie a été perdue." },
        { "net_serveur_local_arrete", "Le serveur local s'est arrêté." },
        { "net_echec_generique", "La partie en ligne a échoué." },
        { "net_retour_termine", "La partie est terminée : impossible d'y revenir." },
        { "net_retour_quitte", "Vous avez quitté cette partie : impossible d'y revenir." },
        { "net_retour_pas_participant", "Vous ne participez plus à cette partie." },
        { "net_retour_non_supporte", "Cette partie n'accepte pas de retour." },
        { "net_retour_compte", "Votre compte ne permet pas de revenir dans cette partie." },
        { "net_retour_validation_epuisee", "Le retour dans la partie n'a pas pu être validé." },
        { "net_retour_serveur_muet", "Le service en ligne ne répond pas : impossible de revenir dans la partie." },
        { "net_retour_impossible", "Impossible de revenir dans la partie." },
    };

    private static readonly Dictionary<string, string> anglais = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "net_version_refusee", "Your game version does not match the match. Update the game." },
        { "net_contenu_refuse", "Your game content differs from the match. Update the game." },
        { "net_compte_deja_dans_la_partie", "This account is already in the match." },
        { "net_admission_refusee", "The match refused your entry." },
        { "net_pair_parti", "The other player left the match." },
        { "net_fin_de_partie", "The match is over." },
        { "net_serveur_injoignable", "The match server cannot be reached." },
        { "net_lobby_ferme", "The lobby was closed." },
        { "net_lobby_inactif", "The lobby was closed for inactivity." },
        { "net_lobby_vide", "The lobby was closed: it was empty." },
        { "net_lobby_serveur_indisponible", "The lobby was closed: its server is no longer available." },
        { "net_lobby_autres_partis", "The other players left the lobby." },
        { "net_lobby_hote_parti", "The host left the lobby." },
        { "net_delai_depasse", "The connection timed out." },
        { "net_connexion_perdue", "The connection to the match was lost." },
        { "net_serveur_local_arrete", "The local server stopped." },
        { "net_echec_generique", "The online match failed." },
        { "net_retour_termine", "The match is over: you cannot return to it." },
        { "net_retour_quitte", "You left this match: you cannot return to it." },
        { "net_retour_pas_participant", "You are no longer part of this match." },
        { "net_retour_non_supporte", "This match does not accept returning players." },
        { "net_retour_compte", "Your account cannot return to this match." },
        { "net_retour_validation_epuisee", "Returning to the match could not be validated." },
        { "net_retour_serveur_muet", "The online service is not answering: you cannot return to the match." },
        { "net_retour_impossible", "You cannot return to the match." },
    };

    public static string Texte(string cle, string langue)
    {
        if (string.IsNullOrEmpty(cle))
            cle = "net_echec_generique";
        Dictionary<string, string> table = EstAnglais(langue) ? anglais : francais;
        if (table.TryGetValue(cle, out string texte))
            return texte;
        if (francais.TryGetValue(cle, out texte))
            return texte;
        return francais["net_echec_generique"];
    }

    private static bool EstAnglais(string langue)
    {
        return !string.IsNullOrEmpty(langue) && langue.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }
}
