-- Stand-in billing database (SQLite) for the Advantage provider stand-in: sqlite3 billing.db < billing.sql
create table MWINS (Code text primary key, Name text, [Street 1] text, [Street 2] text, City text, State text,
    [Zip Code] text, Phone text, PrimaryEDIRcvr text, Inactive integer);
insert into MWINS values ('AET', 'Aetna', '151 Farmington Ave', 'Suite 4', 'Hartford', 'CT', '06156', '860-273-0123', 'GATE', 0);
insert into MWINS values ('BCB', 'Blue Cross', '10 Main St', null, 'Dallas', 'TX', '75201', '214-555-0100', 'GATE', 0);
insert into MWINS values ('CIG', 'Cigna (old)', '900 Cottage Grove Rd', null, 'Bloomfield', 'CT', '06002', '860-555-0199', 'GATE', 1);
insert into MWINS values ('MCR', 'Medicare', '7500 Security Blvd', null, 'Baltimore', 'MD', '21244', '800-633-4227', 'CMS', 0);

create table TornetroImport (SampleID integer, PatientName text, CollectedOn date, Amount real, Paid integer, Note text);
create table BillingSamples (SampleID integer primary key, PatientName text, CollectedOn date, Amount real, Paid integer, Note text);

create table StoredProcedures (Name text primary key, Script text);
insert into StoredProcedures values ('LoadTornetroImport',
    'insert or replace into BillingSamples select * from TornetroImport;');
