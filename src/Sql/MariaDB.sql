-- The tables that CDR, LoggingSystem, LoggingGroups and PersistentData write, for MariaDB
-- (their own CREATE TABLE statements are SQL Server's). Load it once into the database that the
-- connection strings name: mariadb DATABASE < MariaDB.sql

CREATE TABLE IF NOT EXISTS CDR (
    CDRCallId varchar(255),
    CDROriginationNumber varchar(255),
    CDROriginationName varchar(255),
    CDRCalledNumber varchar(255),
    CDRCalledName varchar(255),
    CDRDestinationNumber varchar(255),
    CDRDestinationName varchar(255),
    CDRStartDate datetime NULL,
    CDRScriptConnectDate datetime NULL,
    CDRDeliveredDate datetime NULL,
    CDRConnectDate datetime NULL,
    CDREndDate datetime NULL,
    CDRCurrency varchar(255),
    CDRCosts varchar(255),
    CDRState varchar(255),
    CDRPublicAccessPrefix varchar(255),
    CDRLCRProvider varchar(255),
    CDRProjectNumber varchar(255),
    CDRAOC varchar(255),
    CDROriginationDevice varchar(255),
    CDRDestinationDevice varchar(255),
    CDRTransferredByNumber varchar(255),
    CDRTransferredByName varchar(255),
    CDRTransferredCallId1 varchar(255),
    CDRTransferredCallId2 varchar(255),
    CDRTransferredToCallId varchar(255),
    CDRTransferDate datetime NULL,
    CDRDisconnectReason varchar(255),
    CDRConnectedNumber varchar(255),
    CDRConnectedName varchar(255),
    CDRCustom0 varchar(255),
    CDRCustom1 varchar(255),
    CDRCustom2 varchar(255),
    CDRCustom3 varchar(255),
    CDRCustom4 varchar(255),
    CDRCustom5 varchar(255),
    CDRCustom6 varchar(255),
    CDRCustom7 varchar(255),
    CDRCustom8 varchar(255),
    CDRCustom9 varchar(255),
    CDRCustom10 varchar(255),
    CDRCustom11 varchar(255),
    CDRCustom12 varchar(255),
    CDRCustom13 varchar(255),
    CDRCustom14 varchar(255),
    CDRCustom15 varchar(255),
    CDRCustom16 varchar(255),
    CDRCustom17 varchar(255),
    CDRCustom18 varchar(255),
    CDRCustom19 varchar(255),
    CDRCustom20 varchar(255),
    CDRTimeStamp datetime NULL,
    CDRCallsInQueue int NULL,
    CDRId bigint NOT NULL AUTO_INCREMENT PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS QueueLogonState (
    ID uuid NOT NULL DEFAULT uuid() PRIMARY KEY,
    UserGroup varchar(255),
    UserName varchar(255),
    LogOnDate datetime NULL,
    LogOffDate datetime NULL,
    AddedToGroup bit NULL
);

CREATE TABLE IF NOT EXISTS QueueLogonGroups (
    ID uuid NOT NULL DEFAULT uuid() PRIMARY KEY,
    LogOnDate datetime NULL,
    LogOffDate datetime NULL,
    UserGroup varchar(255),
    UserName varchar(255),
    PostProcessing bit NULL,
    CallID varchar(255)
);

CREATE TABLE IF NOT EXISTS QueuePersistentData (
    ID uuid NOT NULL DEFAULT uuid() PRIMARY KEY,
    DataGroup varchar(255),
    DataKey varchar(255),
    DataValue varchar(255),
    AssociatedGroup varchar(255),
    AssociatedUser varchar(255),
    AssociatedQueueID varchar(255),
    AssociatedCallID varchar(255),
    LifeTime int NULL,
    DateCreated datetime NULL
);
