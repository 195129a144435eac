namespace Dorletia
{
    /// <summary>
    /// The commands of /command: (Enum.Parse of its text). LIST..MULTIRESTORE (2..5) are the Exchange 365 ones.
    /// </summary>
    public enum Command365
    {
        NOT_VALID,
        TEST,
        LIST,
        BACKUP,
        SINGLERESTORE,
        MULTIRESTORE,
        RESTOREEXCHANGE,
        RESTOREUSER,
        RESTORESHARED,
        BACKUPONEDRIVE,
        RESTOREONEDRIVE,
        LISTUSERS,
        LISTSITESSHAREPOINT,
        BACKUPSHAREPOINT,
        RESTORESHAREPOINT,
        LISTTEAMS,
        BACKUPTEAMS,
        RESTORETEAMS,
        OnedriveBackup,
        OnedriveRestore,
        OnedriveRestoreBlob,
        SharepointBackup,
        SharepointRestore,
        TeamsChannelsBackup,
        GroupMailboxBackup,
        BACKUP_EXCHANGE,
        RESTORE_EXCHANGE,
        BACKUP_EXCHANGE_ON_PREMISES,
        RESTORE_EXCHANGE_ON_PREMISES
    }
}
