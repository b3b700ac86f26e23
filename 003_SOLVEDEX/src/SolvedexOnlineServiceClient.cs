/*
 * Coroutines that talk to an online match service over HTTP through UnityWebRequest, each handing
 * its outcome to a callback as a Result<T>. Each public operation checks its inputs, builds a JSON
 * body, sends through SendAuthenticated or SendRaw, then validates the reply into Match,
 * ResolvedSession, ActiveMatch, RejoinTicket or a plain value. Authentication has two modes: the
 * player session held by SolvedexOnlineSessionAuthority when it is installed, otherwise a device
 * account sealed on disk that is registered or logged in to fill the accessToken and refreshToken
 * fields. The authority's Generation is captured before each authenticated call and checked after
 * every wait; a change clears those fields and ends the call with "session-du-joueur-absente".
 * Instances exist only through TryCreateConfigured, and each returned enumerator must be run as a
 * coroutine for its callback to fire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Online;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Online service. Compte, reprise et cycle de vie sont serveur-autoritaires.
/// </summary>
public sealed class SolvedexOnlineServiceClient
{
    /// <summary>
    /// Name of the environment variable whose value is the first candidate handed to
    /// TryResolveBaseUrlFromConfigFiles; how it ranks against the two config files is decided
    /// there.
    /// </summary>
    private const string BaseUrlEnvironment = "SOLVEDEX_ONLINE_URL";
    /// <summary>
    /// Looked up both under the data root and under streaming assets, giving the two file
    /// candidates for base URL resolution.
    /// </summary>
    private const string ConfigFileName = "online-config.json";
    /// <summary>
    /// Not part of the account path, which comes from ResolveAccountPath; it is the label given to
    /// SolvedexCoffreLocal when sealing and opening the account, so both calls must use the same
    /// name.
    /// </summary>
    private const string AccountFileName = "online-account.json";
    /// <summary>
    /// Sent as a JSON number in the create body, as a quoted string in the resolve body, and in
    /// invariant decimal form in the version header. With the current value, the create body
    /// carries "protocol_version":35 and the resolve body "protocol_version":"35".
    /// </summary>
    private const byte RelayProtocolVersion = 35;
    /// <summary>
    /// Passed as an override to ResolveRequestTimeoutSeconds; a zero override leaves the choice to
    /// that primitive.
    /// </summary>
    private const int CreateMatchRequestTimeoutSeconds = 90;
    /// <summary>
    /// A short limit, so that announcing the end of a match fails quickly rather than holding the
    /// caller.
    /// </summary>
    private const int MatchEndRequestTimeoutSeconds = 2;
    /// <summary>
    /// Upper bound on join_ticket length, in characters, applied by the create, resolve and rejoin
    /// parsers; a 893-character ticket makes the whole reply invalid.
    /// </summary>
    private const int JoinTicketMaximumLength = 892;

    /// <summary>
    /// Prefixed to every route by plain concatenation with no separator added, which is why each
    /// path passed to SendRaw starts with "/".
    /// </summary>
    private readonly string baseUrl;
    private readonly string accountPath;
    /// <summary>
    /// Session of the device account. Only TryAcceptSession sets these two fields; a 401, a
    /// generation change and any send under the player session clear them. Only the presence of the
    /// refresh token is ever checked.
    /// </summary>
    private string accessToken;
    private string refreshToken;

    /// <summary>
    /// En-tête de version de protocole transmis aux seules routes de reprise (GET /matches/active et
    /// POST /matches/{id}/rejoin-ticket).
    /// </summary>
    internal const string ProtocolVersionHeader = "X-SOLVEDEX-Protocol-Version";

    /// <summary>
    /// Reached only through TryCreateConfigured, so every instance has a resolved base URL and a
    /// non-empty account path.
    /// </summary>
    private SolvedexOnlineServiceClient(string baseUrl, string accountPath)
    {
        this.baseUrl = baseUrl;
        this.accountPath = accountPath;
    }

    /// <summary>
    /// Returns false instead of throwing when the data root is unavailable (the
    /// InvalidOperationException is caught), when no base URL can be resolved, or when the account
    /// path is empty; client is then null. An empty streaming assets path removes the build
    /// candidate by passing null.
    /// </summary>
    public static bool TryCreateConfigured(out SolvedexOnlineServiceClient client)
    {
        client = null;
        string dataPath;
        try { dataPath = SolvedexRacineDeDonnees.Racine; } catch (InvalidOperationException) { return false; }
        string environment = Environment.GetEnvironmentVariable(BaseUrlEnvironment);
        string editorPath = Path.Combine(dataPath, ConfigFileName);
        string streamingAssets = Application.streamingAssetsPath;
        string build = string.IsNullOrEmpty(streamingAssets)
            ? null
            : Path.Combine(streamingAssets, ConfigFileName);
        // The resolver reports which source failed and the read exception, so that a missing
        // setting can be told apart from a config file that was found but rejected.
        if (!SolvedexOnlineServicePrimitives.TryResolveBaseUrlFromConfigFiles(
                environment,
                editorPath,
                build,
                SolvedexOnlineConfigFileReader.Read,
                out string resolvedBaseUrl,
                out string failingSource,
                out string readException))
        {
            // Le champ absent garde le silence délibéré. Une fiche lue mais refusée est une erreur de
            // distribution à relever, pas une absence licite.
            if (!string.IsNullOrEmpty(failingSource))
            {
                // Logged only when a source is named; an unresolved URL with no failing source
                // returns false without any log.
                Debug.LogWarning("[SOLVEDEXOnline] CONFIG_READ_FAIL source=" + failingSource
                    + " exception=" + readException);
            }

            return false;
        }

        // The account file is not read here; it is loaded or created lazily on the first
        // device-account authentication.
        string accountPath = SolvedexOnlineAccountPathRuntime.ResolveAccountPath(dataPath);
        if (string.IsNullOrEmpty(accountPath))
        {
            return false;
        }

        client = new SolvedexOnlineServiceClient(resolvedBaseUrl, accountPath);
        return true;
    }

    /// <summary>
    /// Sends GET /capabilities with no bearer token. The result is a success whenever the body
    /// parses, and its value is true only when features.online_matches is true; a missing features
    /// object yields success with false. An ArgumentException from JsonUtility reports
    /// "capabilities-invalid".
    /// </summary>
    public IEnumerator GetOnlineMatchesCapability(Action<Result<bool>> completed)
    {
        HttpResponse response = null;
        yield return SendRaw("GET", "/capabilities", null, null, value => response = value);
        if (!response.Success)
        {
            completed(Result<bool>.Failed(response, "capabilities-failed"));
            yield break;
        }

        try
        {
            CapabilitiesEnvelope capabilities = JsonUtility.FromJson<CapabilitiesEnvelope>(response.Body);
            // Every link of the chain is checked, so a reply without features reads as "feature
            // off" rather than as a failure.
            bool enabled = capabilities != null
                && capabilities.features != null
                && capabilities.features.online_matches;
            completed(Result<bool>.Succeeded(enabled));
        }
        catch (ArgumentException)
        {
            // Here the response carries Success with no Failure text, so Result.Failed falls back
            // to "capabilities-invalid" unless the body holds a service error.
            completed(Result<bool>.Failed(response, "capabilities-invalid"));
        }
    }

    /// <summary>
    /// Fiche /capabilities brute, rendue sans interprétation. Même requête que
    /// GetOnlineMatchesCapability.
    /// </summary>
    public IEnumerator GetClientPolicyRaw(Action<Result<string>> completed)
    {
        // Same request as GetOnlineMatchesCapability; the body is returned unchanged, and
        // interpreting it is left to the caller.
        HttpResponse response = null;
        yield return SendRaw("GET", "/capabilities", null, null, value => response = value);
        // A null response is treated like a failed one, so Result.Failed receives null and reports
        // status 0 with the fallback text.
        if (response == null || !response.Success)
        {
            completed(Result<string>.Failed(response, "capabilities-failed"));
            yield break;
        }

        completed(Result<string>.Succeeded(response.Body));
    }

    /// <summary>
    /// Passing null as the key makes the full overload generate a fresh idempotency key for this
    /// call.
    /// </summary>
    public IEnumerator CreateMatch(string joinPublicKey, Action<Result<Match>> completed)
    {
        return CreateMatch(joinPublicKey, completed, null);
    }

    /// <summary>
    /// Validates the join key before any network use, then sends an authenticated POST
    /// /matches/create with an Idempotency-Key header and the 90-second limit. It succeeds only
    /// when TryParseMatch accepts the reply. Resending with the same key supplied by the caller
    /// names the same creation, which AbandonMatchCreate also uses to target it.
    /// </summary>
    public IEnumerator CreateMatch(string joinPublicKey, Action<Result<Match>> completed,
        string idempotencyKeyFournie)
    {
        // A rejected key produces Failed(null, …): status 0, no request sent, and the fallback
        // text "join-public-key-invalid".
        if (!IsValidJoinPublicKey(joinPublicKey))
        {
            completed(Result<Match>.Failed(null, "join-public-key-invalid"));
            yield break;
        }

        HttpResponse response = null;
        // Version de contenu annoncée. Chaîne vide : champ omis.
        string releaseDeclaree = SOLVEDEX.ContentUpdateSession.ReleaseADeclarer;
        // Coquille annoncée. Chaîne vide : champ omis, jamais une valeur inventée.
        string coquilleDeclaree = SolvedexCoquilleDeclaree.ADeclarer;
        // The join key is already proven canonical base64 by IsValidJoinPublicKey. With empty
        // release and shell values the body is
        // {"public":false,"protocol_version":35,"join_pubkey":"<key>"}; each optional field is
        // added only when its value is non-empty.
        string body = "{\"public\":false,\"protocol_version\":" + RelayProtocolVersion.ToString()
            + (string.IsNullOrEmpty(releaseDeclaree) ? string.Empty : ",\"content_release_id\":\"" + releaseDeclaree + "\"")
            + (string.IsNullOrEmpty(coquilleDeclaree) ? string.Empty : ",\"shell_id\":\"" + coquilleDeclaree + "\"")
            + ",\"join_pubkey\":\"" + joinPublicKey + "\"}";
        // Clé d'idempotence fournie par l'appelant, sinon générée.
        string matchIdempotencyKey = string.IsNullOrEmpty(idempotencyKeyFournie)
            ? SolvedexOnlineServicePrimitives.GenerateMatchIdempotencyKey()
            : idempotencyKeyFournie;
        // Délai propre à la création, pour ne pas bloquer indéfiniment sur un backend lent.
        yield return SendAuthenticated("POST", "/matches/create", body, value => response = value,
            matchIdempotencyKey, CreateMatchRequestTimeoutSeconds);
        // A failed send keeps its own Failure text ("http-error", "transport-or-timeout" or an
        // authentication failure), so "match-create-failed" appears only when neither that text
        // nor a service error is present.
        if (!response.Success)
        {
            completed(Result<Match>.Failed(response, "match-create-failed"));
            yield break;
        }

        // The Failure is written onto the response itself so that Result.Failed reports the parse
        // error unless the body also carries a service error.
        if (!TryParseMatch(response.Body, out Match match))
        {
            response.Failure = "match-response-invalid";
            completed(Result<Match>.Failed(response, response.Failure));
            yield break;
        }

        completed(Result<Match>.Succeeded(match));
    }

    /// <summary>
    /// Validates the join key and the session code, then sends POST /sessions/resolve/{code} with
    /// the declared protocol, content release, shell and join key. The reply is accepted only if it
    /// echoes the same normalized code.
    /// </summary>
    public IEnumerator ResolveSession(string rawCode, string joinPublicKey,
        Action<Result<ResolvedSession>> completed)
    {
        if (!IsValidJoinPublicKey(joinPublicKey))
        {
            completed(Result<ResolvedSession>.Failed(null, "join-public-key-invalid"));
            yield break;
        }

        // The normalized code is used both in the path and as the code the reply must echo, so
        // formatting differences in rawCode do not cause a mismatch.
        if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(rawCode, out string code))
        {
            completed(Result<ResolvedSession>.Failed(null, "session-code-invalid"));
            yield break;
        }

        HttpResponse response = null;
        // The code is URL-escaped before it goes into the path, because it comes from user input.
        string path = "/sessions/resolve/" + UnityWebRequest.EscapeURL(code);
        string releaseDeclaree = SOLVEDEX.ContentUpdateSession.ReleaseADeclarer;
        // Coquille annoncée au serveur. Chaîne vide : champ omis, jamais inventé.
        string coquilleDeclaree = SolvedexCoquilleDeclaree.ADeclarer;
        // Same optional-field rule as the create body, except that protocol_version is written as
        // a string here, matching the string-typed field in ResolveResponse.
        string resolveBody = "{\"protocol_version\":\"" + RelayProtocolVersion.ToString() + "\""
            + (string.IsNullOrEmpty(releaseDeclaree) ? string.Empty : ",\"content_release_id\":\"" + releaseDeclaree + "\"")
            + (string.IsNullOrEmpty(coquilleDeclaree) ? string.Empty : ",\"shell_id\":\"" + coquilleDeclaree + "\"")
            + ",\"join_pubkey\":\"" + joinPublicKey + "\"}";
        yield return SendAuthenticated("POST", path, resolveBody, value => response = value);
        if (!response.Success)
        {
            completed(Result<ResolvedSession>.Failed(response, "session-resolve-failed"));
            yield break;
        }

        // A reply whose normalized code differs from the one requested is treated as invalid, even
        // if all its other fields are well formed.
        if (!TryParseResolvedSession(response.Body, code, out ResolvedSession session))
        {
            response.Failure = "session-response-invalid";
            completed(Result<ResolvedSession>.Failed(response, response.Failure));
            yield break;
        }

        completed(Result<ResolvedSession>.Succeeded(session));
    }

    /// <summary>
    /// GET /matches/active is one of the two routes that carry the protocol version header. A
    /// success with a null Value means no active match, so callers must check Value as well as
    /// Success.
    /// </summary>
    public IEnumerator GetActiveMatch(Action<Result<ActiveMatch>> completed)
    {
        HttpResponse response = null;
        yield return SendAuthenticated("GET", "/matches/active", null, value => response = value);
        if (response == null || !response.Success)
        {
            completed(Result<ActiveMatch>.Failed(response, "active-match-failed"));
            yield break;
        }

        // 204 ou corps vide : aucun match actif, ce n'est pas un échec.
        if (response.StatusCode == 204 || string.IsNullOrWhiteSpace(response.Body))
        {
            completed(Result<ActiveMatch>.Succeeded(null));
            yield break;
        }

        // A body that is present but fails TryParseActiveMatch is a failure, unlike an empty one.
        if (!TryParseActiveMatch(response.Body, out ActiveMatch match))
        {
            response.Failure = "active-match-response-invalid";
            completed(Result<ActiveMatch>.Failed(response, response.Failure));
            yield break;
        }

        completed(Result<ActiveMatch>.Succeeded(match));
    }

    /// <summary>
    /// Checks the match id and the join key locally, then sends an authenticated POST
    /// /matches/{id}/rejoin-ticket. Because the id has the hosted form, that route carries the
    /// protocol version header. The reply must name the same match.
    /// </summary>
    public IEnumerator RequestRejoinTicket(string matchId, string joinPublicKey,
        Action<Result<RejoinTicket>> completed)
    {
        // L'identifiant part dans le chemin : son alphabet est contrôlé avant l'envoi.
        if (!IsHostedMatchBase(matchId))
        {
            // Rejected before any request: the id is inserted into the path unescaped, so only the
            // hosted-match alphabet is allowed through.
            completed(Result<RejoinTicket>.Failed(null, "match-id-invalid"));
            yield break;
        }

        if (!IsValidJoinPublicKey(joinPublicKey))
        {
            completed(Result<RejoinTicket>.Failed(null, "join-public-key-invalid"));
            yield break;
        }

        HttpResponse response = null;
        // The key has been checked as canonical base64, so it can be inserted between quotes as it
        // stands.
        string body = "{\"join_pubkey\":\"" + joinPublicKey + "\"}";
        yield return SendAuthenticated("POST", "/matches/" + matchId + "/rejoin-ticket", body,
            value => response = value);
        if (response == null || !response.Success)
        {
            completed(Result<RejoinTicket>.Failed(response, "rejoin-ticket-failed"));
            yield break;
        }

        // The requested id is passed along so that a ticket for any other match is refused.
        if (!TryParseRejoinTicket(response.Body, matchId, out RejoinTicket ticket))
        {
            response.Failure = "rejoin-ticket-response-invalid";
            completed(Result<RejoinTicket>.Failed(response, response.Failure));
            yield break;
        }

        completed(Result<RejoinTicket>.Succeeded(ticket));
    }

    /// <summary>
    /// Un identifiant de match hébergé : "mth_" suivi de 32 minuscules hexadécimales (36 caractères).
    /// Sert aussi à décider quelles routes portent l'en-tête de version : un match solo ou hors-ligne
    /// n'a pas cette forme.
    /// </summary>
    public static bool IsHostedMatchBase(string matchId)
    {
        // Length and prefix checks come first. For example "mth_" followed by 32 characters from
        // 0-9 and a-f passes, while the same id with any uppercase A-F, or with 31 hex characters,
        // fails.
        if (string.IsNullOrEmpty(matchId) || matchId.Length != 36
            || !matchId.StartsWith("mth_", StringComparison.Ordinal))
        {
            return false;
        }

        // Starts at 4, just after the "mth_" prefix, and accepts only lowercase hexadecimal
        // digits.
        for (int index = 4; index < matchId.Length; index += 1)
        {
            char value = matchId[index];
            if ((value < '0' || value > '9') && (value < 'a' || value > 'f'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Vrai pour les seules routes de reprise : GET /matches/active et POST
    /// /matches/{id}/rejoin-ticket d'un match hébergé.
    /// </summary>
    internal static bool CarriesProtocolVersionHeader(string method, string path)
    {
        // An empty path never carries the header. A null or unknown method fails both the GET
        // comparison and the POST comparison and returns false.
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (string.Equals(method, "GET", StringComparison.Ordinal))
        {
            // Only this exact GET path qualifies; query strings or a trailing slash would not
            // match the ordinal comparison.
            return string.Equals(path, "/matches/active", StringComparison.Ordinal);
        }

        // The length test (longer than 9 + 14 = 23) keeps the Substring length positive before
        // extracting the id. For "/matches/mth_<32 hex>/rejoin-ticket" the middle 36 characters
        // are passed to IsHostedMatchBase; "/matches/create/rejoin-ticket" yields "create" and
        // fails.
        return string.Equals(method, "POST", StringComparison.Ordinal)
            && path.Length > "/matches/".Length + "/rejoin-ticket".Length
            && path.StartsWith("/matches/", StringComparison.Ordinal)
            && path.EndsWith("/rejoin-ticket", StringComparison.Ordinal)
            && IsHostedMatchBase(path.Substring(
                "/matches/".Length,
                path.Length - "/matches/".Length - "/rejoin-ticket".Length));
    }

    /// <summary>
    /// Route d'abandon d'une création de match.
    /// </summary>
    public const string AbandonMatchCreatePath = "/matches/create/abandon";

    /// <summary>
    /// Délai propre à l'abandon de création.
    /// </summary>
    public const int AbandonMatchCreateRequestTimeoutSeconds = 15;

    /// <summary>
    /// Abandon d'une création de match, désignée par sa clé d'idempotence. Rend l'état annoncé par le
    /// serveur : abandoned, pending ou ended.
    /// </summary>
    public IEnumerator AbandonMatchCreate(string idempotencyKey, Action<Result<string>> completed)
    {
        // An empty key cannot name a creation, so the call fails locally with status 0 and sends
        // nothing.
        if (string.IsNullOrEmpty(idempotencyKey))
        {
            completed(Result<string>.Failed(null, "match-abandon-key-missing"));
            yield break;
        }

        HttpResponse response = null;
        // No body is sent, so SendRaw attaches neither an upload handler nor Content-Type; the
        // creation is identified only by the Idempotency-Key header.
        yield return SendAuthenticated("POST", AbandonMatchCreatePath, null, value => response = value,
            idempotencyKey, AbandonMatchCreateRequestTimeoutSeconds);
        if (response == null || !response.Success)
        {
            completed(Result<string>.Failed(response, "match-abandon-failed"));
            yield break;
        }

        string state = null;
        try
        {
            // A null body is read as an empty string. Any exception during parsing is caught and
            // leaves state null, and a null state is then refused by the check that follows.
            AbandonResponse body = JsonUtility.FromJson<AbandonResponse>(response.Body ?? string.Empty);
            state = body != null ? body.state : null;
        }
        catch (Exception)
        {
            state = null;
        }

        // État inconnu ou illisible : la réponse est refusée.
        if (!string.Equals(state, "abandoned", StringComparison.Ordinal)
            && !string.Equals(state, "pending", StringComparison.Ordinal)
            && !string.Equals(state, "ended", StringComparison.Ordinal))
        {
            // Only the three named states are accepted; any other string, including one with
            // different letter case, turns the reply into "match-abandon-response-invalid".
            response.Failure = "match-abandon-response-invalid";
            completed(Result<string>.Failed(response, response.Failure));
            yield break;
        }

        completed(Result<string>.Succeeded(state));
    }

    /// <summary>
    /// Fin d'un match hébergé, sur la méthode et le chemin portés par la requête. Authentifiée comme
    /// les autres routes de compte (SendAuthenticated rejoue une fois sur 401).
    /// </summary>
    public IEnumerator EndMatch(SolvedexOnlineMatchEndRequest request, Action<Result<bool>> completed)
    {
        // A null request fails locally. Otherwise the method and path are taken from the request
        // as given, with no body and no idempotency key, under the 2-second limit.
        if (request == null)
        {
            completed(Result<bool>.Failed(null, "match-end-request-invalid"));
            yield break;
        }

        HttpResponse response = null;
        // Délai propre à l'annonce de fin de match.
        yield return SendAuthenticated(request.Method, request.Path, null, value => response = value,
            null, MatchEndRequestTimeoutSeconds);
        // The only value a success can carry is true; the reply body is not read.
        if (response == null || !response.Success)
        {
            completed(Result<bool>.Failed(response, "match-end-failed"));
            yield break;
        }

        completed(Result<bool>.Succeeded(true));
    }

    /// <summary>
    /// Gives exactly one callback for every path. Under the installed authority it hands over to
    /// SendSousLaSessionDuJoueur. Otherwise it ensures a device session, sends, and on a 401 clears
    /// the tokens, re-authenticates once and sends once more. The second response goes through
    /// RendreSousGeneration and is returned even if it is another 401.
    /// </summary>
    private IEnumerator SendAuthenticated(string method, string path, string jsonBody,
        Action<HttpResponse> completed, string idempotencyKey = null, int timeoutOverrideSeconds = 0)
    {
        // Captured before the first wait, so that every later check compares against the authority
        // as it stood when this call began.
        int generation = SolvedexOnlineSessionAuthority.Generation;
        if (SolvedexOnlineSessionAuthority.Installee)
        {
            yield return SendSousLaSessionDuJoueur(method, path, jsonBody, completed,
                idempotencyKey, timeoutOverrideSeconds, generation);
            yield break;
        }
        HttpResponse authentication = null;
        // The generation is checked before the authentication result is looked at, so a swap of
        // authority during login wins over a login success.
        yield return EnsureAuthenticated(value => authentication = value);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        if (!authentication.Success)
        {
            completed(authentication);
            yield break;
        }

        HttpResponse response = null;
        yield return SendRaw(method, path, jsonBody, accessToken, value => response = value,
            idempotencyKey, timeoutOverrideSeconds);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        // Anything other than 401, including transport failures and other HTTP errors, is returned
        // unchanged with no retry.
        if (response.StatusCode != 401)
        {
            completed(response);
            yield break;
        }

        // Clearing both fields makes EnsureAuthenticated skip its cached-token shortcut and
        // actually log in or register again.
        accessToken = null;
        refreshToken = null;
        yield return EnsureAuthenticated(value => authentication = value);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        if (!authentication.Success)
        {
            completed(authentication);
            yield break;
        }

        // The final response goes through RendreSousGeneration so that a generation change during
        // this last send still ends the call as "session-du-joueur-absente".
        yield return SendRaw(method, path, jsonBody, accessToken,
            value => RendreSousGeneration(generation, value, completed),
            idempotencyKey, timeoutOverrideSeconds);
    }

    /// <summary>
    /// Envoi sous la session du joueur installée par l'autorité : le Bearer est tiré de l'autorité à
    /// chaque envoi, jamais d'un champ privé, et un premier 401 passe par une rotation unique
    /// (SolvedexOnlineSessionAuthority.RotateApresUnRefus).
    /// </summary>
    private IEnumerator SendSousLaSessionDuJoueur(string method, string path, string jsonBody,
        Action<HttpResponse> completed, string idempotencyKey, int timeoutOverrideSeconds, int generation)
    {
        // Checked on entry, like after every wait, so the same refusal rule holds throughout the
        // method.
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        // The device-account session is dropped whenever the player session is used, so a later
        // device-mode call starts by authenticating again.
        accessToken = null;
        refreshToken = null;
        // Read from the authority on each send, so a token rotated elsewhere is picked up without
        // any local copy.
        string bearer = SolvedexOnlineSessionAuthority.AccessToken;
        if (string.IsNullOrEmpty(bearer))
        {
            // Aucun repli sur le compte machine.
            Debug.LogWarning("[SOLVEDEXOnline] SOLVEDEX_SESSION_AUTORITE refus=session-du-joueur-absente route=" + path);
            completed(FailureResponse("session-du-joueur-absente"));
            yield break;
        }

        HttpResponse response = null;
        yield return SendRaw(method, path, jsonBody, bearer, value => response = value,
            idempotencyKey, timeoutOverrideSeconds);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        // Only a 401 leads to rotation; every other status, including 403 and transport failures,
        // is returned as is.
        if (response.StatusCode != 401)
        {
            completed(response);
            yield break;
        }

        bool rotationOk = false;
        // The refused token is passed to the authority, which performs a single rotation and
        // reports whether it succeeded.
        yield return SolvedexOnlineSessionAuthority.RotateApresUnRefus(bearer, value => rotationOk = value);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        if (!rotationOk)
        {
            // Session encore présente : rotation en panne, à rafraîchir plus tard ; sinon rotation
            // refusée, la session du joueur est absente.
            bool sessionEncorePresente = !string.IsNullOrEmpty(SolvedexOnlineSessionAuthority.AccessToken);
            // The log and the result tell apart a rotation that failed while a token remains
            // ("session-du-joueur-a-rafraichir") from one that left no token at all
            // ("session-du-joueur-absente").
            Debug.LogWarning("[SOLVEDEXOnline] SOLVEDEX_SESSION_AUTORITE refus="
                + (sessionEncorePresente ? "rotation-en-panne" : "rotation-refusee")
                + " route=" + path);
            completed(FailureResponse(sessionEncorePresente
                ? "session-du-joueur-a-rafraichir" : "session-du-joueur-absente"));
            yield break;
        }

        // Read again after rotation, because the rotated token replaces the one refused.
        bearer = SolvedexOnlineSessionAuthority.AccessToken;
        if (string.IsNullOrEmpty(bearer))
        {
            completed(FailureResponse("session-du-joueur-absente"));
            yield break;
        }

        // A second 401 here is delivered as is; there is no second rotation.
        yield return SendRaw(method, path, jsonBody, bearer,
            value => RendreSousGeneration(generation, value, completed),
            idempotencyKey, timeoutOverrideSeconds);
    }

    /// <summary>
    /// Vrai si l'autorité a changé depuis le tirage de la session : la session mémoire est oubliée
    /// et la demande se conclut « session du joueur absente », sans repli local.
    /// </summary>
    private bool RefuserGenerationChangee(int generation, Action<HttpResponse> completed)
    {
        // When the generation is unchanged nothing happens. Otherwise it clears the device tokens,
        // calls completed with the absent-session failure and returns true, so the caller must
        // stop at once to avoid a second callback.
        if (generation == SolvedexOnlineSessionAuthority.Generation)
        {
            return false;
        }

        accessToken = null;
        refreshToken = null;
        completed(FailureResponse("session-du-joueur-absente"));
        return true;
    }

    /// <summary>
    /// Rend la réponse seulement si la génération de l'autorité n'a pas changé entre-temps.
    /// </summary>
    private void RendreSousGeneration(int generation, HttpResponse response, Action<HttpResponse> completed)
    {
        // Used as a SendRaw callback, so the generation test runs at the moment the response
        // arrives rather than when the send started.
        if (!RefuserGenerationChangee(generation, completed))
        {
            completed(response);
        }
    }

    /// <summary>
    /// Under the installed authority it only reports whether a player token exists. Otherwise it
    /// returns at once if both device tokens are set, then tries in order: log in if the account is
    /// marked registered, register, log in again after a 409, and finally replace the identity with
    /// a new one and register that once. For example, a registered account whose login gives 401
    /// and whose register gives 409 tries login again; if that also fails with 401, a new account
    /// is created.
    /// </summary>
    private IEnumerator EnsureAuthenticated(Action<HttpResponse> completed)
    {
        // Génération prise à l'entrée, vérifiée au retour de chaque Login/Register.
        int generation = SolvedexOnlineSessionAuthority.Generation;
        if (SolvedexOnlineSessionAuthority.Installee)
        {
            if (!string.IsNullOrEmpty(SolvedexOnlineSessionAuthority.AccessToken))
            {
                completed(SuccessResponse());
                yield break;
            }

            // Installée sans session du joueur : aucun repli sur le compte machine.
            completed(FailureResponse("session-du-joueur-absente"));
            yield break;
        }

        // Both tokens must be present; one alone counts as no session and leads to a new login.
        if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken))
        {
            completed(SuccessResponse());
            yield break;
        }

        // Fails only when no account can be persisted; a corrupt or unreadable file is replaced by
        // a new account rather than reported.
        if (!TryLoadOrCreateAccount(out DeviceAccount account, out string failure))
        {
            completed(FailureResponse(failure));
            yield break;
        }

        HttpResponse response = null;
        if (account.registered)
        {
            yield return Login(account, value => response = value);
            if (RefuserGenerationChangee(generation, completed))
            {
                yield break;
            }

            if (TryAcceptSession(response))
            {
                completed(SuccessResponse());
                yield break;
            }

            // A login failure other than 401 (a server error, or status 0 for a transport break)
            // is returned without trying to register, so the local identity is kept.
            if (response.StatusCode != 401)
            {
                completed(response);
                yield break;
            }
        }

        // Reached for an account never registered, or after a login 401 on a registered one.
        yield return Register(account, value => response = value);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        if (TryAcceptSession(response))
        {
            // The flag is written only after the server has accepted the credentials, so an
            // account is never marked registered on a mere attempt.
            MarkRegistered(account);
            completed(SuccessResponse());
            yield break;
        }

        // A 409 on register means the identifier is already known to the server, so the same
        // credentials are tried as a login.
        if (response.StatusCode == 409)
        {
            yield return Login(account, value => response = value);
            if (RefuserGenerationChangee(generation, completed))
            {
                yield break;
            }

            if (TryAcceptSession(response))
            {
                MarkRegistered(account);
                completed(SuccessResponse());
                yield break;
            }
        }

        // The status tested here is that of the last reply: the register, or the login that
        // followed a 409. Only 401 and 409 go on to identity replacement; any other failure is
        // returned.
        if (response.StatusCode != 401 && response.StatusCode != 409)
        {
            completed(response);
            yield break;
        }

        // Le compte peut avoir été restauré depuis une copie d'application antérieure : l'identité
        // locale est alors remplacée par une identité neuve.
        if (!TryCreateAndPersistAccount(out account, out failure))
        {
            completed(FailureResponse(failure));
            yield break;
        }

        // The new identity gets a single register attempt; if that fails, its response is returned
        // and nothing more is tried.
        yield return Register(account, value => response = value);
        if (RefuserGenerationChangee(generation, completed))
        {
            yield break;
        }

        if (!TryAcceptSession(response))
        {
            completed(response);
            yield break;
        }

        MarkRegistered(account);
        completed(SuccessResponse());
    }

    /// <summary>
    /// The identifier is also sent as display_name, so the display name shown by the server is the
    /// generated identifier.
    /// </summary>
    private IEnumerator Register(DeviceAccount account, Action<HttpResponse> completed)
    {
        RegisterRequest body = new RegisterRequest
        {
            identifier = account.identifier,
            password = account.password,
            display_name = account.identifier
        };
        // Sent without a bearer token; the session comes back in the body and is read by
        // TryAcceptSession.
        yield return SendRaw("POST", "/auth/register", JsonUtility.ToJson(body), null, completed);
    }

    private IEnumerator Login(DeviceAccount account, Action<HttpResponse> completed)
    {
        LoginRequest body = new LoginRequest
        {
            identifier = account.identifier,
            password = account.password
        };
        // Sent without a bearer token, like Register.
        yield return SendRaw("POST", "/auth/login", JsonUtility.ToJson(body), null, completed);
    }

    /// <summary>
    /// Builds one request, attaches headers according to the route, sends it once and reduces the
    /// outcome to an HttpResponse with no retry. The request is disposed when the using block ends,
    /// after completed has been called.
    /// </summary>
    private IEnumerator SendRaw(string method, string path, string jsonBody, string bearerToken,
        Action<HttpResponse> completed, string idempotencyKey = null, int timeoutOverrideSeconds = 0)
    {
        using (UnityWebRequest request = new UnityWebRequest(baseUrl + path, method))
        {
            // Aucune redirection suivie : la requête reste sur le service configuré.
            request.redirectLimit = 0;
            // A buffer handler keeps the body as text for the parsers and for Result.Failed.
            request.downloadHandler = new DownloadHandlerBuffer();
            // A zero override lets the primitive choose the default timeout; a positive one
            // applies the caller's limit.
            request.timeout = SolvedexOnlineServicePrimitives.ResolveRequestTimeoutSeconds(timeoutOverrideSeconds);
            // A null body means no upload handler and no Content-Type; an empty string would still
            // be uploaded as a zero-length JSON body.
            if (jsonBody != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                request.SetRequestHeader("Content-Type", "application/json");
            }

            // A null or empty token leaves out Authorization entirely, which is how the register,
            // login and capabilities calls are sent.
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.SetRequestHeader("Authorization", "Bearer " + bearerToken);
            }

            // En-tête de version posé sur les seules routes de reprise ; la valeur est le décimal
            // invariant du protocole actuel.
            if (CarriesProtocolVersionHeader(method, path))
            {
                request.SetRequestHeader(ProtocolVersionHeader,
                    RelayProtocolVersion.ToString(CultureInfo.InvariantCulture));
            }

            // Only the create and abandon routes pass a key.
            if (!string.IsNullOrEmpty(idempotencyKey))
            {
                request.SetRequestHeader("Idempotency-Key", idempotencyKey);
            }

            // Cible du client, posée sur chaque requête.
            SOLVEDEX.SolvedexCibleDuClient.Poser(request);

            // En-têtes du lecteur, sur ses seules routes, posés avant SendWebRequest.
            if (SOLVEDEX.SolvedexRosterDeStudio.LaRouteLitLeLecteur(path))
            {
                SOLVEDEX.SolvedexRosterDeStudio.PoserLesEnTetesDuLecteur(request);
            }

            // Politique des dérivés de création, posée si la route le demande.
            SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.PoserSiBesoin(
                request, path, SOLVEDEX.UI2.UI2BackendClient.CoquilleAnnoncee);

            // The coroutine pauses here until the request completes or times out.
            yield return request.SendWebRequest();

            // Succès : requête réussie et code 2xx ; un code nul signale une rupture de transport ou
            // un délai dépassé.
            bool success = request.result == UnityWebRequest.Result.Success
                && request.responseCode >= 200
                && request.responseCode < 300;
            string failure = null;
            if (!success)
            {
                failure = request.responseCode == 0 ? "transport-or-timeout" : "http-error";
            }

            // Un 422 est journalisé comme un refus de cible.
            if (request.responseCode == 422)
            {
                // Logging only: a 422 still produces its usual non-success response.
                SOLVEDEX.SolvedexCibleDuClient.JournaliserUnRefusDeCible("online", path, request.downloadHandler == null
                    ? null
                    : request.downloadHandler.text);
            }

            // Body becomes an empty string rather than null when there is no handler, so the
            // parsers and ReadServiceError always receive a string.
            completed(new HttpResponse
            {
                Success = success,
                StatusCode = request.responseCode,
                Body = request.downloadHandler == null ? string.Empty : request.downloadHandler.text,
                Failure = failure,
                // Retry-After lu sur un 429 seulement, jamais une tentative supplémentaire ici : le
                // retour est confié à l'appelant.
                RetryAfterSeconds = request.responseCode == 429
                    ? OnlineRejoinClientPolicy.ParseRetryAfterSeconds(
                        request.GetResponseHeader("Retry-After"))
                    : 0d
            });
        }
    }

    /// <summary>
    /// Loads the existing account if it opens and passes IsValidAccount, migrating a plain-text
    /// file to the sealed form along the way. An invalid file, an unreadable sealed file, or any
    /// exception while reading all lead to a newly generated account; false is returned only if
    /// that new account cannot be persisted.
    /// </summary>
    private bool TryLoadOrCreateAccount(out DeviceAccount account, out string failure)
    {
        account = null;
        failure = null;
        try
        {
            if (File.Exists(accountPath))
            {
                if (TryOpenAccountFile(accountPath, out string clearText, out bool wasPlainText,
                        out string openFailure))
                {
                    // Malformed JSON throws ArgumentException here, which the outer catch turns
                    // into regeneration.
                    account = JsonUtility.FromJson<DeviceAccount>(clearText);
                    if (IsValidAccount(account))
                    {
                        // L'identité survit à la migration : le même compte rescellé au coffre v2,
                        // pas un compte neuf.
                        if (wasPlainText)
                        {
                            // A failed migration is only logged: the account still loads and true
                            // is returned, and the plain-text file stays in place.
                            MigrateAccountToVault(account);
                        }

                        return true;
                    }

                    // Falls through to the regeneration below, which overwrites the file with a
                    // new identity.
                    Debug.LogWarning("[SOLVEDEXOnline] ACCOUNT_FILE_INVALID regenerated=true");
                }
                else
                {
                    // Un scellé illisible ne bloque jamais le joueur : le compte machine se régénère.
                    Debug.LogWarning("[SOLVEDEXOnline] ACCOUNT_SEALED_UNREADABLE cause=" + openFailure
                        + " regenerated=true");
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXOnline] ACCOUNT_READ_FAIL exception=" + exception.GetType().Name
                + " regenerated=true");
        }

        // Replaces the stored identity, so any server account tied to the previous one is no
        // longer used from this device.
        return TryCreateAndPersistAccount(out account, out failure);
    }

    /// <summary>
    /// Lecture du compte par le coffre local, qui signale un fichier resté en clair. La migration
    /// vers la v2 n'est pas l'affaire du lecteur mais de son appelant.
    /// </summary>
    private static bool TryOpenAccountFile(string path, out string clear, out bool wasPlainText,
        out string failure)
    {
        // Reads the whole file as UTF-8 text; I/O exceptions are not caught here but by
        // TryLoadOrCreateAccount.
        return SolvedexCoffreLocal.TryOuvrir(AccountFileName, File.ReadAllText(path, Encoding.UTF8),
            out clear, out wasPlainText, out failure);
    }

    /// <summary>
    /// Keeps the same identifier, password and registered flag, so the server account is unchanged
    /// by the migration.
    /// </summary>
    private void MigrateAccountToVault(DeviceAccount account)
    {
        // Les mêmes identifiants sont rescellés, l'état registered compris.
        if (TryPersistAccount(account, out string failure))
        {
            Debug.Log("[SOLVEDEXOnline] ACCOUNT_MIGRATED from=v1-plain to=v2-sealed");
        }
        else
        {
            Debug.LogWarning("[SOLVEDEXOnline] ACCOUNT_MIGRATION_FAILED cause=" + failure
                + " consequence=plain-text-left-on-disk");
        }
    }

    /// <summary>
    /// A new account always starts with registered false, which sends EnsureAuthenticated straight
    /// to Register.
    /// </summary>
    private bool TryCreateAndPersistAccount(out DeviceAccount account, out string failure)
    {
        account = new DeviceAccount
        {
            identifier = SolvedexOnlineServicePrimitives.GenerateAccountIdentifier(),
            password = SolvedexOnlineServicePrimitives.GenerateAccountPassword(),
            registered = false
        };
        return TryPersistAccount(account, out failure);
    }

    /// <summary>
    /// Seals the account JSON, writes it to accountPath + ".tmp", flushes to disk, then moves it
    /// over the real file. On a seal failure the vault's own reason is returned; on any exception
    /// it is "account-storage-failed" and the temporary file is removed.
    /// </summary>
    private bool TryPersistAccount(DeviceAccount account, out string failure)
    {
        failure = null;
        string temporaryPath = accountPath + ".tmp";
        try
        {
            string directory = Path.GetDirectoryName(accountPath);
            // A path with no directory part is thrown as an exception, so it ends in the same
            // "account-storage-failed" result as an I/O error.
            if (string.IsNullOrEmpty(directory))
            {
                throw new InvalidOperationException("online account directory missing");
            }

            Directory.CreateDirectory(directory);
            // Le compte enveloppé est ce qui se pose sur le disque, dans un fichier temporaire puis
            // remplacé : jamais d'écriture du clair.
            if (!SolvedexCoffreLocal.TrySceller(AccountFileName, JsonUtility.ToJson(account), out string sealedText,
                    out failure))
            {
                // Returns before any file is written, so neither the temporary file nor the
                // existing account file is touched.
                Debug.LogError("[SOLVEDEXOnline] ACCOUNT_SEAL_FAIL cause=" + failure);
                return false;
            }

            using (FileStream output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write,
                       FileShare.None))
            {
                // UTF-8 without a byte order mark, so the file holds exactly the sealed text.
                byte[] bytes = new UTF8Encoding(false).GetBytes(sealedText);
                output.Write(bytes, 0, bytes.Length);
                // Flush(true) asks for the bytes to reach the disk before the rename, so the move
                // never publishes a partially written file.
                output.Flush(true);
            }

            if (File.Exists(accountPath))
            {
                // File.Move refuse une cible existante : File.Replace d'abord, et sur les plateformes
                // sans Replace, supprimer puis déplacer.
                try
                {
                    // No backup file is kept; the temporary file takes the place of the existing
                    // one.
                    File.Replace(temporaryPath, accountPath, null);
                }
                catch (PlatformNotSupportedException)
                {
                    // Between the delete and the move there is briefly no account file; a failure
                    // at that point is caught below.
                    File.Delete(accountPath);
                    File.Move(temporaryPath, accountPath);
                }
            }
            else
            {
                File.Move(temporaryPath, accountPath);
            }

            return true;
        }
        catch (Exception exception)
        {
            // The specific exception goes only into the log by type name; callers see this one
            // generic reason.
            failure = "account-storage-failed";
            Debug.LogError("[SOLVEDEXOnline] ACCOUNT_WRITE_FAIL exception=" + exception.GetType().Name);
            // Removing the temporary file is best effort; an error here is ignored so that the
            // original failure is the one reported.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }

    /// <summary>
    /// The flag is set in memory even if the write fails, so this session keeps logging in. The
    /// next launch would read registered false and register first, and a 409 answer then leads to a
    /// login.
    /// </summary>
    private void MarkRegistered(DeviceAccount account)
    {
        if (account.registered)
        {
            return;
        }

        account.registered = true;
        if (!TryPersistAccount(account, out _))
        {
            Debug.LogWarning("[SOLVEDEXOnline] ACCOUNT_REGISTERED_FLAG_NOT_PERSISTED");
        }
    }

    /// <summary>
    /// Accepts a reply only when it succeeded and holds non-blank access and refresh tokens; only
    /// then are both fields replaced. An unusable body turns the response itself into a failure
    /// marked "auth-response-invalid", which is what callers then report.
    /// </summary>
    private bool TryAcceptSession(HttpResponse response)
    {
        if (response == null || !response.Success)
        {
            return false;
        }

        try
        {
            SessionResponse session = JsonUtility.FromJson<SessionResponse>(response.Body);
            if (session == null
                || string.IsNullOrWhiteSpace(session.access_token)
                || string.IsNullOrWhiteSpace(session.refresh_token))
            {
                // The response is changed in place so that callers passing it on report the
                // invalid body instead of the success status.
                response.Success = false;
                response.Failure = "auth-response-invalid";
                return false;
            }

            // Annulation d'une demande de suppression annoncée avec la session : journalisée, jamais
            // de jeton dans le journal.
            if (session.deletion_request_cancelled)
            {
                Debug.LogWarning("[SOLVEDEXOnline] ACCOUNT_DELETION_REQUEST_CANCELLED_BY_SESSION");
            }

            // Both tokens are replaced together, never one at a time.
            accessToken = session.access_token;
            refreshToken = session.refresh_token;
            return true;
        }
        catch (ArgumentException)
        {
            response.Success = false;
            response.Failure = "auth-response-invalid";
            return false;
        }
    }

    /// <summary>
    /// Every required field must be present: match id, session id, a code that normalizes, a
    /// non-blank ticket within JoinTicketMaximumLength, and a valid endpoint. The host is trimmed,
    /// and the port cast is exact because IsValidEndpoint limits it to 1–65535. A server identity
    /// that is missing or unreadable leaves ServerIdentity null without rejecting the match.
    /// </summary>
    private static bool TryParseMatch(string json, out Match match)
    {
        match = null;
        try
        {
            MatchResponse response = JsonUtility.FromJson<MatchResponse>(json);
            if (response == null
                || string.IsNullOrWhiteSpace(response.match_id)
                || string.IsNullOrWhiteSpace(response.session_id)
                || !SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(response.code, out string code)
                || string.IsNullOrWhiteSpace(response.join_ticket)
                || response.join_ticket.Length > JoinTicketMaximumLength
                || !IsValidEndpoint(response.endpoint))
            {
                return false;
            }

            match = new Match
            {
                MatchId = response.match_id,
                Code = code,
                Host = response.endpoint.host.Trim(),
                Port = (ushort)response.endpoint.port,
                SessionId = response.session_id,
                ExpiresAt = response.expires_at,
                TtlSeconds = response.ttl_seconds,
                JoinTicket = response.join_ticket,
                ServerIdentity = LireLIdentiteDuServeur(response.server_identity, "create")
            };
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lit une session servie en reprenant le code qu'elle annonce elle-même. TryParseResolvedSession
    /// seul exige en plus que la réponse reprenne un code demandé.
    /// </summary>
    public static bool TryParseSessionServie(string json, out ResolvedSession session)
    {
        // The code the reply announces is taken as the requested code, so the echo check in
        // TryParseResolvedSession always passes and only the other fields decide.
        session = null;
        string code = LireLeCodeAnnonce(json);
        if (string.IsNullOrEmpty(code))
        {
            return false;
        }

        return TryParseResolvedSession(json, code, out session);
    }

    /// <summary>
    /// Code brut lu dans la fiche servie, normalisé comme le serveur l'attend d'un client. Null dès que la
    /// fiche est absente, illisible ou sans code exploitable.
    /// </summary>
    private static string LireLeCodeAnnonce(string json)
    {
        // Returns null instead of throwing for a missing body, malformed JSON, or a code that does
        // not normalize.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            ResolveResponse response = JsonUtility.FromJson<ResolveResponse>(json);
            return response != null && SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(response.code, out string code)
                ? code
                : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires a code that normalizes and equals requestedCode, a non-blank ticket within
    /// JoinTicketMaximumLength, and a valid endpoint. ExpiresAt is kept as the raw string served.
    /// </summary>
    private static bool TryParseResolvedSession(string json, string requestedCode, out ResolvedSession session)
    {
        session = null;
        try
        {
            ResolveResponse response = JsonUtility.FromJson<ResolveResponse>(json);
            if (response == null
                || !SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(response.code, out string code)
                || !string.Equals(code, requestedCode, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(response.join_ticket)
                || response.join_ticket.Length > JoinTicketMaximumLength
                || !IsValidEndpoint(response.endpoint))
            {
                return false;
            }

            session = new ResolvedSession
            {
                Code = code,
                Host = response.endpoint.host.Trim(),
                Port = (ushort)response.endpoint.port,
                ExpiresAt = response.expires_at,
                JoinTicket = response.join_ticket,
                ServerIdentity = LireLIdentiteDuServeur(response.server_identity, "resolve-ou-file")
            };
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires a hosted-form match id, a valid endpoint and a protocol version of at least 1. A
    /// missing protocol_version deserializes as 0 and is rejected. A null mode becomes an empty
    /// string.
    /// </summary>
    private static bool TryParseActiveMatch(string json, out ActiveMatch match)
    {
        match = null;
        try
        {
            ActiveMatchResponse response = JsonUtility.FromJson<ActiveMatchResponse>(json);
            if (response == null
                || !IsHostedMatchBase(response.match_id)
                || !IsValidEndpoint(response.endpoint)
                || response.protocol_version < 1)
            {
                return false;
            }

            match = new ActiveMatch
            {
                MatchId = response.match_id,
                Host = response.endpoint.host.Trim(),
                Port = (ushort)response.endpoint.port,
                ProtocolVersion = response.protocol_version,
                Mode = response.mode ?? string.Empty
            };
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The reply must name exactly the requested match and carry a valid endpoint, a non-blank
    /// ticket within JoinTicketMaximumLength, and a ticket lifetime of at least 1 second. A missing
    /// ticket_ttl_seconds reads as 0 and is rejected.
    /// </summary>
    private static bool TryParseRejoinTicket(string json, string requestedMatchId, out RejoinTicket ticket)
    {
        ticket = null;
        try
        {
            RejoinTicketResponse response = JsonUtility.FromJson<RejoinTicketResponse>(json);
            if (response == null
                || !string.Equals(response.match_id, requestedMatchId, StringComparison.Ordinal)
                || !IsValidEndpoint(response.endpoint)
                || string.IsNullOrWhiteSpace(response.join_ticket)
                || response.join_ticket.Length > JoinTicketMaximumLength
                || response.ticket_ttl_seconds < 1)
            {
                return false;
            }

            ticket = new RejoinTicket
            {
                MatchId = response.match_id,
                Host = response.endpoint.host.Trim(),
                Port = (ushort)response.endpoint.port,
                ProtocolVersion = response.protocol_version,
                Mode = response.mode ?? string.Empty,
                JoinTicket = response.join_ticket,
                TicketTtlSeconds = response.ticket_ttl_seconds,
                ServerIdentity = LireLIdentiteDuServeur(response.server_identity, "rejoin-ticket")
            };
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null with no log when both certificate and name are empty. When something was served
    /// but IdentiteDuServeurDePartie.TryLire refuses it, it logs the call site and the reason and
    /// returns null, so the surrounding reply is still accepted without an identity.
    /// </summary>
    private static IdentiteDuServeurDePartie LireLIdentiteDuServeur(ServerIdentityResponse servie,
        string site)
    {
        if (servie == null || (string.IsNullOrEmpty(servie.certificate) && string.IsNullOrEmpty(servie.name)))
        {
            return null;
        }

        if (!IdentiteDuServeurDePartie.TryLire(servie.certificate, servie.name,
                out IdentiteDuServeurDePartie identite, out string motif))
        {
            Debug.LogWarning("[SOLVEDEXOnline] SERVER_IDENTITY_UNREADABLE site=" + site + " reason=" + motif
                + " consequence=billet-sans-identite-refuse");
            return null;
        }

        return identite;
    }

    /// <summary>
    /// The port must be between 1 and 65535. For example 0 or 70000 is rejected, which keeps the
    /// later (ushort) casts exact.
    /// </summary>
    private static bool IsValidEndpoint(EndpointResponse endpoint)
    {
        return endpoint != null && !string.IsNullOrWhiteSpace(endpoint.host) && endpoint.port > 0
            && endpoint.port <= ushort.MaxValue;
    }

    /// <summary>
    /// Clé publique de jonction : base64 canonique d'une SubjectPublicKeyInfo RSA canonique.
    /// </summary>
    private static bool IsValidJoinPublicKey(string encoded)
    {
        // Surrounding whitespace is refused outright. The decode and re-encode round trip then
        // rejects non-canonical forms: a string with spaces inside decodes, but re-encodes without
        // them and no longer matches. Finally the bytes must decode as a canonical RSA
        // SubjectPublicKeyInfo.
        if (string.IsNullOrEmpty(encoded) || encoded != encoded.Trim())
        {
            return false;
        }

        try
        {
            byte[] der = Convert.FromBase64String(encoded);
            if (Convert.ToBase64String(der) != encoded)
            {
                return false;
            }

            RSAParameters parameters = default;
            return RsaSubjectPublicKeyInfo.TryDecodeCanonical(der, out parameters);
        }
        catch (FormatException)
        {
            // Malformed base64 throws FormatException, which is reported as an invalid key.
            return false;
        }
    }

    private static bool IsValidAccount(DeviceAccount account)
    {
        // A missing identifier, a missing password, or a password shorter than 10 characters makes
        // the stored account invalid and leads to regeneration.
        if (account == null || string.IsNullOrEmpty(account.identifier)
            || string.IsNullOrEmpty(account.password) || account.password.Length < 10)
        {
            return false;
        }

        // The identifier is "solvedex_" followed by exactly 5 characters from a-z and 0-9, 14 in
        // total. Uppercase letters or symbols make the stored account invalid.
        if (!account.identifier.StartsWith("solvedex_", StringComparison.Ordinal)
            || account.identifier.Length != 14)
        {
            return false;
        }

        // Index 9 is the first character after "solvedex_".
        for (int index = 9; index < account.identifier.Length; index += 1)
        {
            char value = account.identifier[index];
            if ((value < 'a' || value > 'z') && (value < '0' || value > '9'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A synthetic 200 with no body, used when a usable session already exists or has just been
    /// accepted.
    /// </summary>
    private static HttpResponse SuccessResponse()
    {
        return new HttpResponse { Success = true, StatusCode = 200 };
    }

    /// <summary>
    /// Échec purement local, sans requête (session du joueur introuvable quand l'autorité est
    /// installée).
    /// </summary>
    private static HttpResponse FailureResponse(string failure)
    {
        // Status 0 and a null body, so Result.Failed reports this failure text with StatusCode 0.
        return new HttpResponse { Success = false, Failure = failure };
    }

    /// <summary>
    /// Serialized with JsonUtility and stored only in sealed form; registered decides whether
    /// EnsureAuthenticated starts with Login or with Register.
    /// </summary>
    [Serializable]
    private sealed class DeviceAccount
    {
        public string identifier;
        public string password;
        public bool registered;
    }

    [Serializable]
    private sealed class RegisterRequest
    {
        public string identifier;
        public string password;
        public string display_name;
    }

    [Serializable]
    private sealed class LoginRequest
    {
        public string identifier;
        public string password;
    }

    /// <summary>
    /// Both tokens must be non-blank for TryAcceptSession to accept the reply;
    /// deletion_request_cancelled is only logged.
    /// </summary>
    [Serializable]
    private sealed class SessionResponse
    {
        public string access_token;
        public string refresh_token;
        public bool deletion_request_cancelled;
    }

    [Serializable]
    private sealed class CapabilitiesEnvelope
    {
        public CapabilityFeatures features;
    }

    [Serializable]
    private sealed class CapabilityFeatures
    {
        public bool online_matches;
    }

    /// <summary>
    /// The port is read as an int so that values outside 1–65535 can be refused before the
    /// narrowing cast.
    /// </summary>
    [Serializable]
    private sealed class EndpointResponse
    {
        public string host;
        public int port;
    }

    [Serializable]
    private sealed class ServerIdentityResponse
    {
        public string certificate;
        public string name;
    }

    [Serializable]
    private sealed class MatchResponse
    {
        public string match_id;
        public string code;
        public EndpointResponse endpoint;
        public string session_id;
        public string expires_at;
        public int ttl_seconds;
        public string join_ticket;
        public ServerIdentityResponse server_identity;
    }

    /// <summary>
    /// protocol_version is a string here, unlike the integer field in the active-match and rejoin
    /// replies.
    /// </summary>
    [Serializable]
    private sealed class ResolveResponse
    {
        public string code;
        public EndpointResponse endpoint;
        public string protocol_version;
        public string expires_at;
        public string join_ticket;
        public ServerIdentityResponse server_identity;
    }

    [Serializable]
    private sealed class ActiveMatchResponse
    {
        public string match_id;
        public EndpointResponse endpoint;
        public int protocol_version;
        public string mode;
    }

    [Serializable]
    private sealed class RejoinTicketResponse
    {
        public string match_id;
        public EndpointResponse endpoint;
        public int protocol_version;
        public string mode;
        public string join_ticket;
        public int ticket_ttl_seconds;
        public ServerIdentityResponse server_identity;
    }

    /// <summary>
    /// Mutable on purpose: TryAcceptSession and the public operations overwrite Success and Failure
    /// on the same instance before handing it to Result.Failed.
    /// </summary>
    internal sealed class HttpResponse
    {
        public bool Success;
        public long StatusCode;
        public string Body;
        public string Failure;
        /// <summary>
        /// Pause serveur lue sur l'en-tête Retry-After d'un 429 (confiée au parent au lieu d'un
        /// retry en boucle) ; zéro hors de ce cas.
        /// </summary>
        public double RetryAfterSeconds;
    }

    /// <summary>
    /// Outcome handed to every public callback. On success, StatusCode is 0 and ProtocoleAttendu is
    /// -1.
    /// </summary>
    public sealed class Result<T>
    {
        public bool Success { get; private set; }
        public long StatusCode { get; private set; }
        public string Failure { get; private set; }
        public T Value { get; private set; }
        /// <summary>
        /// Protocole que le serveur déclare attendre, lu dans la réponse ; -1 sinon.
        /// </summary>
        public int ProtocoleAttendu { get; private set; }
        /// <summary>
        /// Pause serveur d'un 429 rapportée à l'appelant ; zéro hors de ce cas.
        /// </summary>
        public double RetryAfterSeconds { get; private set; }

        internal static Result<T> Succeeded(T value)
        {
            return new Result<T> { Success = true, Value = value, ProtocoleAttendu = -1 };
        }

        /// <summary>
        /// Failure text precedence is the service error read from the body, then the response's own
        /// Failure, then the fallback. For example, a 500 without an error field reports
        /// "http-error", while a null response reports the fallback with status 0. ProtocoleAttendu
        /// and RetryAfterSeconds come from the same response.
        /// </summary>
        internal static Result<T> Failed(HttpResponse response, string fallback)
        {
            string serviceError = response == null
                ? null
                : SolvedexOnlineServicePrimitives.ReadServiceError(response.Body);
            return new Result<T>
            {
                Success = false,
                StatusCode = response == null ? 0 : response.StatusCode,
                Failure = !string.IsNullOrEmpty(serviceError)
                    ? serviceError
                    : response == null || string.IsNullOrEmpty(response.Failure)
                        ? fallback
                        : response.Failure,
                ProtocoleAttendu = response == null
                    ? -1
                    : SolvedexLecteurDeProtocoleAttendu.Lire(response.Body),
                RetryAfterSeconds = response == null ? 0d : response.RetryAfterSeconds
            };
        }
    }

    /// <summary>
    /// Filled only by TryParseMatch, so a Match received by a caller always has a match id, session
    /// id, normalized code, ticket and valid endpoint.
    /// </summary>
    public sealed class Match
    {
        public string MatchId { get; internal set; }
        public string Code { get; internal set; }
        public string Host { get; internal set; }
        public ushort Port { get; internal set; }
        public string SessionId { get; internal set; }
        public string ExpiresAt { get; internal set; }
        public int TtlSeconds { get; internal set; }
        public string JoinTicket { get; internal set; }
        /// <summary>
        /// Identité du serveur de partie servie avec le match ; null si absente ou illisible.
        /// </summary>
        public IdentiteDuServeurDePartie ServerIdentity { get; internal set; }
    }

    /// <summary>
    /// Filled only by TryParseResolvedSession; Code is the normalized code the reply echoed.
    /// </summary>
    public sealed class ResolvedSession
    {
        public string Code { get; internal set; }
        public string Host { get; internal set; }
        public ushort Port { get; internal set; }
        public string ExpiresAt { get; internal set; }
        public string JoinTicket { get; internal set; }
        public IdentiteDuServeurDePartie ServerIdentity { get; internal set; }
    }

    /// <summary>
    /// Un match en cours de l'utilisateur courant (/matches/active), avec son libellé de mode.
    /// </summary>
    public sealed class ActiveMatch
    {
        /// <summary>
        /// MatchId always has the hosted form, and ProtocolVersion is at least 1; Mode is empty
        /// when none was served.
        /// </summary>
        public string MatchId { get; internal set; }
        public string Host { get; internal set; }
        public ushort Port { get; internal set; }
        public int ProtocolVersion { get; internal set; }
        public string Mode { get; internal set; }
    }

    /// <summary>
    /// Billet de reprise rendu par /matches/{matchId}/rejoin-ticket pour ce même match.
    /// </summary>
    public sealed class RejoinTicket
    {
        /// <summary>
        /// MatchId equals the id that was requested, and TicketTtlSeconds is at least 1.
        /// </summary>
        public string MatchId { get; internal set; }
        public string Host { get; internal set; }
        public ushort Port { get; internal set; }
        public int ProtocolVersion { get; internal set; }
        public string Mode { get; internal set; }
        public string JoinTicket { get; internal set; }
        public int TicketTtlSeconds { get; internal set; }
        /// <summary>
        /// Identité du serveur de partie servie avec le billet ; null si absente ou illisible.
        /// </summary>
        public IdentiteDuServeurDePartie ServerIdentity { get; internal set; }
    }

    /// <summary>
    /// Of these fields only state is read; it must be one of abandoned, pending or ended.
    /// </summary>
    [Serializable]
    private sealed class AbandonResponse
    {
        public string match_id;
        public string state;
    }
}
