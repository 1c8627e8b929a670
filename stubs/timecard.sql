-- Sample database for the SQL Server stand-in (stubs/SqlServer): just the tables, columns and view
-- that Database.LoadProjectsAsync reads. Free field 1 holds the project hours, free field 2 the
-- warning percentage.
CREATE TABLE tblPROJECT (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE tblFREEFIELD_PROJECT (refProject INTEGER, refFreeField INTEGER, Value TEXT);
CREATE VIEW viewDAILY_PROJECTS (refProject, DurationInSec, BreakInSec) AS VALUES
    (1, 72000, 3600),
    (1, 61200, 3600),
    (2, 39600, 3600);

INSERT INTO tblPROJECT (Id, Name) VALUES
    (1, 'Website relaunch'),
    (2, 'Office move'),
    (3, 'Archive scan'),
    (4, 'Budget review'),
    (5, 'Intranet');

INSERT INTO tblFREEFIELD_PROJECT (refProject, refFreeField, Value) VALUES
    (1, 1, '40'),
    (1, 2, '80'),
    (2, 1, '100'),
    (2, 2, '90'),
    (3, 1, '20'),
    (3, 2, '75'),
    (4, 1, 'n/a'),
    (4, 2, '80'),
    (5, 1, '10');
