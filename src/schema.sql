-- Tables that Program.cs reads and writes.
CREATE TABLE IF NOT EXISTS `Configurations` (
    `Id` VARCHAR(255) NOT NULL PRIMARY KEY,
    `Json` LONGTEXT
);

CREATE TABLE IF NOT EXISTS `GameIcons` (
    `Id` VARCHAR(255) NOT NULL PRIMARY KEY,
    `Bytes` LONGBLOB
);

CREATE TABLE IF NOT EXISTS `GameBackgrounds` (
    `Id` VARCHAR(255) NOT NULL PRIMARY KEY,
    `Bytes` LONGBLOB
);
