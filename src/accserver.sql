-- Server tables that the mail process reads (PostgreSQL).
-- accSystem holds the settings: section 'Cascade' the mailbox (Mailrcvhost, Mailrcvport,
-- Mailrcvusername, Mailrcvpassword as hex of the ASCII password, Mailrcvssl, Mailrcvprotocol,
-- Mailrcvcheckmin, Mailtimeoutsec, Loosesubmittername, Loosedevicemgrname), section 'Defaults'
-- key 'User' the default user's id.
CREATE TABLE accSystem (
    sSection VARCHAR(64)  NOT NULL,
    sKey     VARCHAR(64)  NOT NULL,
    sValue   VARCHAR(1024),
    PRIMARY KEY (sSection, sKey)
);

-- Users who may submit mails; DeviceManager=1 marks device managers.
CREATE TABLE accUsers (
    Id            INTEGER      PRIMARY KEY,
    Name          VARCHAR(255) NOT NULL,
    DeviceManager INTEGER      DEFAULT 0,
    Locked        INTEGER      NOT NULL DEFAULT 0,
    ValidUntil    TIMESTAMP
);
