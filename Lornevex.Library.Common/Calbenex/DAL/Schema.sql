CREATE TABLE IF NOT EXISTS "Setting" (
    "Name" TEXT NOT NULL PRIMARY KEY,
    "Value" TEXT,
    "Filter" TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS "Backup" (
    "ID" INTEGER PRIMARY KEY,
    "TargetURL" TEXT NOT NULL,
    "DBPath" TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS "MaintenanceAction" (
    "ID" INTEGER PRIMARY KEY,
    "Name" TEXT NOT NULL,
    "Description" TEXT,
    "Status" TEXT NOT NULL,
    "ExecutionDate" TEXT NOT NULL,
    "AppliedByVersion" TEXT,
    "ErrorMessage" TEXT
);
