-- Schema and sample data of the surgery-record page (SQL Server and SQLite both take it).
create table BSC_HOSPITAL (HPT_HOSPITALID varchar(10) primary key, HPT_HOSPITALNAME nvarchar(50));
insert into BSC_HOSPITAL values ('H001', 'Central Hospital');

create table BSC_WORD (WD_TYPE varchar(10), WD_CODE varchar(10), WD_NAME nvarchar(50), primary key (WD_TYPE, WD_CODE));
insert into BSC_WORD values ('PG', 'M', 'Male');
insert into BSC_WORD values ('PG', 'F', 'Female');
insert into BSC_WORD values ('PR', '1', 'Asian');
insert into BSC_WORD values ('PR', '2', 'Other');
insert into BSC_WORD values ('AN', 'GA', 'General');
insert into BSC_WORD values ('AN', 'LA', 'Local');
insert into BSC_WORD values ('CX', 'N', 'None');
insert into BSC_WORD values ('CX', 'I', 'Infection');

create table BSC_AUTHORITY (AU_GROUP varchar(20) primary key, AU_COMPETENCE varchar(20));
insert into BSC_AUTHORITY values ('admin', 'E,V');
insert into BSC_AUTHORITY values ('doctor', 'E,V');
insert into BSC_AUTHORITY values ('nurse', 'E,N');

create table Doctor (Doctor_ID varchar(10) primary key, Hospital_ID varchar(10), Doctor_Name nvarchar(50));
insert into Doctor values ('D01', 'H001', 'Dr. Chen');
insert into Doctor values ('D02', 'H001', 'Dr. Lin');
insert into Doctor values ('D03', 'H002', 'Dr. Wu');

create table Patient (HOSPITAL_ID varchar(10), PATIENT_ID varchar(10), PATIENT_NAME nvarchar(50), Medical_Record_Number varchar(20),
    TEL varchar(20), TEL1 varchar(20), TEL2 varchar(20), ADDR nvarchar(100), GENDER varchar(10), BIRTH_DATE date, RACE_OTHER varchar(10),
    primary key (HOSPITAL_ID, PATIENT_ID));
insert into Patient values ('H001', 'P001', 'Wang Da', 'MR001', '02-1111', '', '', '1 Main St', 'M', '1960-05-01', '1');
insert into Patient values ('H001', 'P002', 'Li Mei', 'MR002', '02-2222', '', '', '2 Main St', 'F', '1972-11-20', '1');
insert into Patient values ('H001', 'P003', 'Chang Yu', 'MR003', '02-3333', '', '', '3 Main St', 'M', '1985-03-15', '2');
insert into Patient values ('H002', 'P001', 'Huang Ming', 'MR101', '03-1111', '', '', '9 North Rd', 'M', '1958-07-09', '1');

create table BSC_SURGERY (SGY_HOSPITALID varchar(10), SGY_SURGERYID varchar(10), SGY_SURGERYNAME nvarchar(50), primary key (SGY_HOSPITALID, SGY_SURGERYID));
insert into BSC_SURGERY values ('H001', 'S01', 'Coronary Artery Bypass');

create table Seek_Medical_Advice_Record (Hospital_ID varchar(10), Trans_ID varchar(12), Patient_ID varchar(10), Doctor_ID varchar(10),
    SM_OPERATIVENO int, SM_SURGERYID varchar(10), Date_of_Admission date, Date_of_Discharge date, primary key (Hospital_ID, Trans_ID, SM_OPERATIVENO));
insert into Seek_Medical_Advice_Record values ('H001', 'T001', 'P001', 'D01', 1, 'S01', '2026-01-05', '2026-01-20');
insert into Seek_Medical_Advice_Record values ('H001', 'T002', 'P002', 'D02', 1, 'S01', '2026-02-10', '2026-02-25');
insert into Seek_Medical_Advice_Record values ('H001', 'T003', 'P003', 'D01', 1, 'S01', '2026-03-01', '2026-03-12');
-- another hospital's T001, with two operations
insert into Seek_Medical_Advice_Record values ('H002', 'T001', 'P001', 'D03', 1, 'S01', '2026-01-05', '2026-01-30');
insert into Seek_Medical_Advice_Record values ('H002', 'T001', 'P001', 'D03', 2, 'S01', '2026-01-05', '2026-01-30');

-- form fields: CP_TYPE 0 list, 2 text
create table BSC_COMPARISON (CP_COMPARISONID int primary key, CP_SURGERYID varchar(10), CP_SURGERYGROUP varchar(20), CP_TABLENAME varchar(50),
    CP_COLUMNNAME varchar(50), CP_TYPE int, CP_COLUMNISREF bit, CP_COLUMNREFCODE varchar(10), CP_OTHER char(1), SYS_COLTYPE varchar(20));
insert into BSC_COMPARISON values (1, 'S01', 'Preoperative', 'SGY_Preoperative_Examine', 'Weight', 2, 0, '', 'N', 'varchar(10)');
insert into BSC_COMPARISON values (2, 'S01', 'Operative', 'SGY_Operation', 'Anesthesia', 0, 1, 'AN', 'N', 'varchar(10)');
insert into BSC_COMPARISON values (3, 'S01', 'Operative', 'SGY_Operation', 'Blood_Loss', 2, 0, '', 'N', 'int');
insert into BSC_COMPARISON values (4, 'S01', 'Postoperative', 'SGY_Postoperative_Examine', 'Wound', 2, 0, '', 'N', 'varchar(10)');
insert into BSC_COMPARISON values (5, 'S01', 'Postoperative', 'SGY_Postoperative', 'Complication', 0, 1, 'CX', 'Y', 'varchar(50)');

create table BSC_VERIFY (VR_HOSPITALID varchar(10), VR_TRANSID varchar(12), VR_OPERATIVENO int, VR_TABLENAME varchar(50),
    VR_ISVERIFIED char(1), VR_UPDDATE datetime, VR_UPDUSER varchar(20));

create table SGY_Preoperative_Examine (Hospital_ID varchar(10), Trans_ID varchar(12), Weight varchar(10),
    Entry_ID varchar(20), Entry_Date datetime, Verify_ID varchar(20), Verify_Date datetime);
create table SGY_Operation (Hospital_ID varchar(10), Trans_ID varchar(12), Operative_No int, Anesthesia varchar(10), Blood_Loss int not null,
    Entry_ID varchar(20), Entry_Date datetime, Verify_ID varchar(20), Verify_Date datetime);
insert into SGY_Operation values ('H002', 'T001', 1, 'GA', 500, 'u2', '2026-01-06', null, null);
insert into SGY_Operation values ('H002', 'T001', 2, 'LA', 150, 'u2', '2026-01-12', null, null);
create table SGY_Postoperative_Examine (Hospital_ID varchar(10), Trans_ID varchar(12), Wound varchar(10),
    Entry_ID varchar(20), Entry_Date datetime, Verify_ID varchar(20), Verify_Date datetime);
create table SGY_Postoperative (Hospital_ID varchar(10), Trans_ID varchar(12), Complication varchar(50),
    Entry_ID varchar(20), Entry_Date datetime, Verify_ID varchar(20), Verify_Date datetime);
