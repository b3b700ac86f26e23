namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Why a join was refused. None means admitted; the value travels as one byte in
    /// AdmissionRejected.
    /// </summary>
    public enum JoinAdmissionReason : byte
    {
        None,
        TicketRequired,
        TicketFormatInvalid,
        TicketHeaderInvalid,
        TicketKeyUnknown,
        TicketSignatureInvalid,
        TicketPayloadInvalid,
        TicketMatchMismatch,
        TicketExpired,
        TicketReplay,
        AccountDuplicate,
        ClientPublicKeyInvalid,
        ConfirmationMismatch,
        ProofLengthInvalid,
        ProofInvalid,
        MessageLengthInvalid,
        AdmissionStateInvalid,
        AdmissionInternalFailure,
        TicketUnexpectedForInertServer,
        AdmissionExpired,
        HelloReplayLimitExceeded,
        RejoinMatchOver,
        RejoinNotParticipant,
        RejoinSeatBusy,
        RejoinCapacity,
        RejoinSeatLeft,
        LobbyFull,
        ServerBusy,
        MalformedHello
    }
}
