/*
 * Serializable request and reply data classes for a synchronization exchange. BeginSyncReply
 * returns a Status and a SessionId, and most requests carry a SessionId by deriving from
 * EmptyRequest. Change and knowledge payloads use the ChangeSet, KnownUpdates and ConflictSet
 * types from yaTimerSyncLib.Sync. Classes with no fields act as bare commands or acknowledgements,
 * and their type alone is their meaning.
 */
using System;
using yaTimerSyncLib.Sync;

namespace MultiTimer.Sync.Messages
{
    [Serializable]
    public class BeginSyncReply
    {
        public BeginSyncStatus Status;
        public string SessionId;
    }

    /// <summary>
    /// Carries credentials, the client version, and database and license values; it is the only
    /// request here with no SessionId field.
    /// </summary>
    [Serializable]
    public class BeginSyncRequest
    {
        //session identification info
        public string Company;
        public string UserId;
        public string Password;

        //client identification
        public string ClientVersion;

        //validation info
        public string DbId;

        public string LicenseKey;
    }

    [Serializable]
    public class CommitReply
    {
    }

    /// <summary>
    /// Base for session-bound requests; subclasses that add no fields, such as CommitRequest or
    /// KeepAliveRequest, send only this SessionId.
    /// </summary>
    [Serializable]
    public class EmptyRequest
    {
        public string SessionId;
    }

    [Serializable]
    public class CommitRequest : EmptyRequest
    {
    }

    [Serializable]
    public class ProcessChangesStreamingReply
    {
        public ConflictSet ConflictSet;
    }

    /// <summary>
    /// Pairs a ChangeSet with a KnownUpdates value, like ProcessChangesRequest; its reply carries
    /// back a ConflictSet.
    /// </summary>
    [Serializable]
    public class ProcessChangesStreamingRequest : EmptyRequest
    {
        public KnownUpdates RemoteKnowlage;
        public ChangeSet Changes;
    }

    [Serializable]
    public class GetChangesStreamingReply
    {
        public ChangeSet ChangeSet;
    }

    [Serializable]
    public class GetChangesStreamingRequest : EmptyRequest
    {
        public KnownUpdates Knowlage;
    }

    [Serializable]
    public class SyncErrorReply
    {
        public string ErrorReply;
    }

    /// <summary>
    /// Declares its own SessionId instead of deriving from EmptyRequest, so it serializes as a
    /// separate type holding that field plus ErrorText.
    /// </summary>
    [Serializable]
    public class SyncErrorRequest
    {
        public string SessionId;
        public string ErrorText;
    }



    [Serializable]
    public class ErrorReply
    {
        public ErrorStatus Status;
    }

    [Serializable]
    public class GetChangesReply
    {
        public ChangeSet ChangeSet;
    }

    [Serializable]
    public class GetChangesRequest : EmptyRequest
    {
        public KnownUpdates Knowlage;
    }

    [Serializable]
    public class GetKnownUpdatesReply
    {
        public KnownUpdates KnownUpdates;
    }

    [Serializable]
    public class GetKnownUpdatesRequest : EmptyRequest
    {
    }

    [Serializable]
    public class KeepAliveReply
    {
    }

    [Serializable]
    public class KeepAliveRequest : EmptyRequest
    {
    }

    [Serializable]
    public class PrepareForCommitReply
    {
    }

    [Serializable]
    public class PrepareForCommitRequest : EmptyRequest
    {
        public KnownUpdates RemoteKnowlage;
    }

    [Serializable]
    public class ProcessChangesReply
    {
        public ConflictSet ConflictSet;
    }

    [Serializable]
    public class ProcessChangesRequest : EmptyRequest
    {
        public KnownUpdates RemoteKnowlage;
        public ChangeSet Changes;
    }

    [Serializable]
    public class ProcessConflictsReply
    {
    }

    /// <summary>
    /// Keeps updates apart from additions, the same split that UIConflictResolver.ResolveConflict
    /// returns through its out parameters.
    /// </summary>
    [Serializable]
    public class ProcessConflictsRequest : EmptyRequest
    {
        public ChangeSet ToUpdate;
        public ChangeSet ToAdd;
    }

    [Serializable]
    public class RollbackReply
    {
    }

    [Serializable]
    public class RollbackRequest : EmptyRequest
    {
    }
}
