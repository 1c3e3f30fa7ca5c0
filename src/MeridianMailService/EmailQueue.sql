-- The vault's e-mail queue, as the service reads it. 0 in an attachment id means none.
CREATE TABLE EmailQueue (
    Id INTEGER PRIMARY KEY,
    SentDate DATETIME,
    ObjectId TEXT,
    DisplayName TEXT,
    EmailAddress TEXT,
    Subject TEXT,
    Message TEXT,
    Body TEXT,
    DocumentAttachmentID INTEGER NOT NULL DEFAULT 0,
    RenditionAttachmentID INTEGER NOT NULL DEFAULT 0,
    IsHTML BIT
);

CREATE TABLE EmailQueueAttachments (
    AttachmentID INTEGER PRIMARY KEY,
    FileName TEXT,
    ContentType TEXT,
    Data BLOB
);
