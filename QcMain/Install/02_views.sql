-- Views of the laboratory QC database: the joins that the program reads.

-- Laboratories with the university, county and province codes that Facad.getWhere filters on.
CREATE VIEW V_Laboratory AS
SELECT l.Laboratory_Code,
       l.Laboratory_UniversityCode,
       l.Laboratory_CountyCode,
       l.Laboratory_Province,
       l.Laboratory_Name,
       l.Laboratory_Rate,
       l.Laboratory_Fanni,
       l.Laboratory_Madrak,
       l.Laboratory_StartYear,
       l.Laboratory_MNumber,
       l.Laboratory_ActiveShift,
       l.Laboratory_Tel,
       l.Laboratory_Address,
       l.Laboratory_Active,
       l.Laboratory_Type,
       l.DeleteDescribtion,
       l.Laboratory_UniversityCode AS University_Code,
       l.Laboratory_CountyCode AS County_Code,
       l.Laboratory_Province AS Province_Code,
       u.University_Name,
       c.County_Name,
       p.Province_Name
FROM Laboratory l
LEFT JOIN University u ON u.University_Code = l.Laboratory_UniversityCode
LEFT JOIN County c ON c.County_Code = l.Laboratory_CountyCode
LEFT JOIN Province p ON p.Province_Code = l.Laboratory_Province
GO

-- Companies: kept in Laboratory with the type شرکت (BLCompany.company).
CREATE VIEW Company AS
SELECT l.Laboratory_Code AS Company_ID,
       l.Laboratory_Name AS Company_Name,
       l.Laboratory_Tel AS Company_Tel,
       l.Laboratory_Address AS Company_Address
FROM Laboratory l
WHERE l.Laboratory_Type = N'شرکت'
GO

-- A person in a laboratory (BLPersonel): PersonelName, and the laboratory codes.
CREATE VIEW Personel_R AS
SELECT pe.Personel_MeliCode,
       pe.Personel_LabCode,
       pe.Personel_Wage,
       pe.Personel_Nesbat,
       pe.Personel_Job,
       pe.Personel_JobAdress,
       pe.Personel_EmployType,
       pe.Personel_EmployCode,
       pe.Personel_EmploySDate,
       pe.Personel_EmployEDate,
       pe.Personel_PosteSazemani,
       pe.Personel_PoolDate,
       pe.Personel_PoolResult,
       pe.Personel_AndroidPass,
       pe.Personel_Image,
       pe.Personel_Win,
       pe.Personel_Mob,
       pe.Personel_Web,
       pe.Personel_Role,
       pe.UpdateDescribtion,
       pe.DeleteDescribtion,
       p.Person_MeliCode,
       p.Person_Name,
       p.Person_LName,
       p.Person_NameL,
       p.Person_LNameL,
       p.Person_RecognitionCode,
       p.Person_FatherName,
       p.Person_Birthday,
       p.Person_BirthLocation,
       p.Person_Sex,
       p.Person_IssuanceLocation,
       p.Person_Nation,
       p.Person_Ismarried,
       p.Person_Ostan,
       p.Person_Shahrestan,
       p.Person_Mantaghe,
       p.Person_Address,
       p.Person_Tel,
       p.Person_Mobail,
       p.Person_Mobailtype,
       p.Person_Madrak,
       p.Person_MadrakYear,
       p.Person_Reshte,
       p.Person_University,
       p.Person_Sarbazi,
       p.Person_BloodGroup,
       p.Person_DrugSensitivity,
       p.Person_FamilyCount,
       p.Person_Pass,
       p.Person_Image,
       ISNULL(p.Person_Name, N'') + N' ' + ISNULL(p.Person_LName, N'') AS PersonelName,
       ISNULL(p.Person_Name, N'') + N' ' + ISNULL(p.Person_LName, N'') AS Personel_Name,
       pe.Personel_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM Personel pe
INNER JOIN Person p ON p.Person_MeliCode = pe.Personel_MeliCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = pe.Personel_LabCode
GO

-- A user with the person and laboratory records (BLUser.GetOnlineUserFullName).
CREATE VIEW UserFullInfo AS
SELECT u.User_Id,
       u.User_Username,
       u.User_LabCode,
       u.User_Password,
       u.User_WinPermision,
       u.User_WebPermision,
       u.User_MobPermision,
       u.User_Role,
       u.DeleteDescribtion,
       pr.Personel_MeliCode,
       pr.Personel_LabCode,
       pr.Personel_Wage,
       pr.Personel_Nesbat,
       pr.Personel_Job,
       pr.Personel_JobAdress,
       pr.Personel_EmployType,
       pr.Personel_EmployCode,
       pr.Personel_EmploySDate,
       pr.Personel_EmployEDate,
       pr.Personel_PosteSazemani,
       pr.Personel_PoolDate,
       pr.Personel_PoolResult,
       pr.Personel_AndroidPass,
       pr.Personel_Image,
       pr.Personel_Win,
       pr.Personel_Mob,
       pr.Personel_Web,
       pr.Personel_Role,
       pr.UpdateDescribtion,
       pr.Person_MeliCode,
       pr.Person_Name,
       pr.Person_LName,
       pr.Person_NameL,
       pr.Person_LNameL,
       pr.Person_RecognitionCode,
       pr.Person_FatherName,
       pr.Person_Birthday,
       pr.Person_BirthLocation,
       pr.Person_Sex,
       pr.Person_IssuanceLocation,
       pr.Person_Nation,
       pr.Person_Ismarried,
       pr.Person_Ostan,
       pr.Person_Shahrestan,
       pr.Person_Mantaghe,
       pr.Person_Address,
       pr.Person_Tel,
       pr.Person_Mobail,
       pr.Person_Mobailtype,
       pr.Person_Madrak,
       pr.Person_MadrakYear,
       pr.Person_Reshte,
       pr.Person_University,
       pr.Person_Sarbazi,
       pr.Person_BloodGroup,
       pr.Person_DrugSensitivity,
       pr.Person_FamilyCount,
       pr.Person_Pass,
       pr.Person_Image,
       pr.PersonelName,
       pr.Personel_Name,
       pr.Laboratory_Code,
       pr.Laboratory_Name,
       pr.University_Code,
       pr.County_Code,
       pr.Province_Code
FROM UserAccount u
INNER JOIN Personel_R pr ON pr.Personel_MeliCode = u.User_Username
GO

-- Users of a laboratory with their names (Facad.UserGetAllList).
CREATE VIEW VUser AS
SELECT u.User_Id,
       u.User_Username,
       u.User_LabCode,
       u.User_Password,
       u.User_WinPermision,
       u.User_WebPermision,
       u.User_MobPermision,
       u.User_Role,
       u.DeleteDescribtion,
       pr.PersonelName,
       pr.PersonelName AS User_Name,
       pr.Person_Name,
       pr.Person_LName,
       pr.Person_Mobail,
       pr.Person_Image,
       pr.Personel_EmployEDate,
       pr.Laboratory_Code
FROM UserAccount u
LEFT JOIN Personel_R pr ON pr.Personel_MeliCode = u.User_Username AND pr.Personel_LabCode = u.User_LabCode
GO

-- A user's roles (BLRole.GetUserRoleList).
CREATE VIEW vUserInRole AS
SELECT ur.UserRole_Id,
       ur.UserRole_UserName,
       ur.UserRole_LabCode,
       ur.UserRole_RoleId,
       u.User_Id,
       u.User_Username,
       u.User_LabCode,
       r.Role_id,
       r.Role_Name,
       r.Role_LabCode,
       r.Role_SecurityCode
FROM UserInRole ur
INNER JOIN UserAccount u ON u.User_Username = ur.UserRole_UserName AND u.User_LabCode = ur.UserRole_LabCode
INNER JOIN Role r ON r.Role_id = ur.UserRole_RoleId
GO

-- A role's permissions by name (the security codes that login hands to the main form).
CREATE VIEW VRolePermission AS
SELECT rp.RoleID,
       rp.PermissionID,
       rp.PermissionLabCode,
       p.PermissionName,
       p.Description,
       p.LabCode
FROM RolePermissions rp
INNER JOIN Permissions p ON CAST(p.PermissionID AS nvarchar(50)) = rp.PermissionID
GO

-- Damages with the person and laboratory.
CREATE VIEW DamageR AS
SELECT d.Damage_Id,
       d.Damage_LabCode,
       d.Damage_PersonelCode,
       d.Damage_Date,
       d.Damage_By,
       d.Damage_Describtion,
       d.DeleteDescribtion,
       pr.Personel_MeliCode,
       pr.PersonelName,
       pr.Personel_Name,
       pr.Person_Name,
       pr.Person_LName,
       d.Damage_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM Damage d
LEFT JOIN Personel_R pr ON pr.Personel_MeliCode = d.Damage_PersonelCode AND pr.Personel_LabCode = d.Damage_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = d.Damage_LabCode
GO

-- Vaccinations with the person and laboratory.
CREATE VIEW VaccineR AS
SELECT v.Vaccine_ID,
       v.Vaccine_LabCode,
       v.Vaccine_PersonelCode,
       v.Vaccine_VaccineCode,
       v.Vaccine_Type,
       v.Vaccine_Date,
       v.Vaccine_RepeatDate,
       v.DeleteDescribtion,
       pr.Personel_MeliCode,
       pr.PersonelName,
       pr.Personel_Name,
       pr.Person_Name,
       pr.Person_LName,
       v.Vaccine_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM Vaccine v
LEFT JOIN Personel_R pr ON pr.Personel_MeliCode = v.Vaccine_PersonelCode AND pr.Personel_LabCode = v.Vaccine_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = v.Vaccine_LabCode
GO

-- Trainings with the person and laboratory.
CREATE VIEW EducationR AS
SELECT e.Education_Code,
       e.Education_LabCode,
       e.Education_PersonelCode,
       e.Education_Name,
       e.Education_Date,
       e.Education_Time,
       e.Education_Location,
       e.Education_Madrak,
       e.DeleteDescribtion,
       pr.Personel_MeliCode,
       pr.PersonelName,
       pr.Personel_Name,
       pr.Person_Name,
       pr.Person_LName,
       e.Education_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM Education e
LEFT JOIN Personel_R pr ON pr.Personel_MeliCode = e.Education_PersonelCode AND pr.Personel_LabCode = e.Education_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = e.Education_LabCode
GO

-- Instrument types with their QC form.
CREATE VIEW VInsType AS
SELECT t.InsType_Code,
       t.InsType_LabCode,
       t.InsType_NameFa,
       t.InsType_NameEn,
       t.InsType_FormFa,
       t.InsType_FormEn,
       f.InsForm_FormName,
       f.InsForm_FormCode,
       f.InsForm_Language
FROM InsType t
LEFT JOIN InsForm f ON f.InsForm_Code = t.InsType_FormFa AND f.InsForm_LabCode = t.InsType_LabCode
GO

-- Instruments with their type name, laboratory and work group.
CREATE VIEW VInstrument AS
SELECT i.Instrument_Code,
       i.Instrument_LabCode,
       t.InsType_NameFa,
       i.Instrument_Name,
       i.Instrument_SerialNo,
       i.Instrument_Type,
       i.Instrument_AliasName,
       i.Instrument_Model,
       i.Instrument_Recognition,
       i.Instrument_Company,
       i.Instrument_Country,
       i.Instrument_Price,
       i.Instrument_TreatyCompany,
       i.Instrument_TC_Tel,
       i.Instrument_SuportCompany,
       i.Instrument_SC_Tel,
       i.Instrument_Warranty,
       i.Instrument_WPeriod,
       i.Instrument_Support,
       i.Instrument_SPeriod,
       i.Instrument_Calibration,
       i.Instrument_Voltage,
       i.Instrument_Ampere,
       i.Instrument_Volume,
       i.Instrument_Scale,
       i.Instrument_BranchCount,
       i.Instrument_BranchRadius,
       i.Instrument_InstrumentRelated,
       i.Instrument_Station,
       i.Instrument_DocumentID,
       i.Instrument_BuyDate,
       i.Instrument_EnterDate,
       i.Instrument_Condition,
       i.Instrument_Installer,
       i.Instrument_InstallerTel,
       i.Instrument_InstallDate,
       i.Instrument_WorkedDate,
       i.Instrument_Special,
       i.Instrument_Describtion,
       i.DeleteDescribtion,
       t.InsType_NameEn,
       t.InsType_FormFa,
       t.InsType_FormEn,
       i.Instrument_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code,
       wg.WG_Code,
       wg.WG_Name
FROM Instrument i
LEFT JOIN InsType t ON t.InsType_Code = i.Instrument_Type
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = i.Instrument_LabCode
LEFT JOIN workgroup wg ON wg.WG_Code = i.Instrument_Station AND wg.WG_LabCode = i.Instrument_LabCode
GO

-- Instruments as the instrument lists read them (BLInstrument).
CREATE VIEW insR AS
SELECT v.Instrument_Code,
       v.Instrument_LabCode,
       v.InsType_NameFa,
       v.Instrument_Name,
       v.Instrument_SerialNo,
       v.Instrument_Type,
       v.Instrument_AliasName,
       v.Instrument_Model,
       v.Instrument_Recognition,
       v.Instrument_Company,
       v.Instrument_Country,
       v.Instrument_Price,
       v.Instrument_TreatyCompany,
       v.Instrument_TC_Tel,
       v.Instrument_SuportCompany,
       v.Instrument_SC_Tel,
       v.Instrument_Warranty,
       v.Instrument_WPeriod,
       v.Instrument_Support,
       v.Instrument_SPeriod,
       v.Instrument_Calibration,
       v.Instrument_Voltage,
       v.Instrument_Ampere,
       v.Instrument_Volume,
       v.Instrument_Scale,
       v.Instrument_BranchCount,
       v.Instrument_BranchRadius,
       v.Instrument_InstrumentRelated,
       v.Instrument_Station,
       v.Instrument_DocumentID,
       v.Instrument_BuyDate,
       v.Instrument_EnterDate,
       v.Instrument_Condition,
       v.Instrument_Installer,
       v.Instrument_InstallerTel,
       v.Instrument_InstallDate,
       v.Instrument_WorkedDate,
       v.Instrument_Special,
       v.Instrument_Describtion,
       v.DeleteDescribtion,
       v.InsType_NameEn,
       v.InsType_FormFa,
       v.InsType_FormEn,
       v.Laboratory_Code,
       v.Laboratory_Name,
       v.University_Code,
       v.County_Code,
       v.Province_Code,
       v.WG_Code,
       v.WG_Name
FROM VInstrument v
GO

-- Instrument workers with the instrument, person and laboratory.
CREATE VIEW IWorkerR AS
SELECT w.IWorker_Code,
       w.IWorker_LabCode,
       w.IWorker_ICode,
       w.IWorker_PersonelCode,
       w.IWorker_ISMaster,
       w.IWorker_StartDate,
       w.IWorker_EndDate,
       w.DeleteDescribtion,
       i.Instrument_Name,
       i.Instrument_AliasName,
       i.Instrument_SerialNo,
       i.Instrument_Type,
       i.Instrument_LabCode,
       i.Instrument_Station,
       pr.Personel_MeliCode,
       pr.PersonelName,
       pr.Personel_Name,
       pr.Person_Name,
       pr.Person_LName,
       w.IWorker_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM IWorker w
LEFT JOIN Instrument i ON i.Instrument_Code = w.IWorker_ICode AND i.Instrument_LabCode = w.IWorker_LabCode
LEFT JOIN Personel_R pr ON pr.Personel_MeliCode = w.IWorker_PersonelCode AND pr.Personel_LabCode = w.IWorker_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = w.IWorker_LabCode
GO

-- Repairs with the instrument and laboratory.
CREATE VIEW RepairR AS
SELECT r.Repair_Code,
       r.Repair_LabCode,
       r.Repair_ICode,
       r.Repair_CallDate,
       r.Repair_RejectDate,
       r.Repair_SafeName,
       r.Repair_ServiceDate,
       r.Repair_ServiceMan,
       r.Repair_ServiceManTel,
       r.Repair_Describtion,
       r.Repair_ReturnDate,
       r.Repair_UserAgreeType,
       r.Repair_UserAgreePName,
       r.Repair_Ok,
       r.DeleteDescribtion,
       i.Instrument_Name,
       i.Instrument_AliasName,
       i.Instrument_SerialNo,
       i.Instrument_Type,
       r.Repair_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM Repair r
LEFT JOIN Instrument i ON i.Instrument_Code = r.Repair_ICode AND i.Instrument_LabCode = r.Repair_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = r.Repair_LabCode
GO

-- Maintenance plans with the company and its instrument.
CREATE VIEW VMaintenance AS
SELECT m.Maintenance_id,
       m.Maintenance_CompanyId,
       m.Maintenance_CompnayInsId,
       c.Company_Name,
       ci.CompanyIns_InsName
FROM Maintenance m
LEFT JOIN Company c ON c.Company_ID = m.Maintenance_CompanyId
LEFT JOIN CompanyIns ci ON ci.CompanyIns_Id = m.Maintenance_CompnayInsId
GO

-- Maintenance plans with their items.
CREATE VIEW VMaintenanceDes AS
SELECT m.Maintenance_id,
       m.Maintenance_CompanyId,
       m.Maintenance_CompnayInsId,
       m.Company_Name,
       m.CompanyIns_InsName,
       d.MaintenanceDes_id,
       d.MaintenanceDes_MaintenanceID,
       d.MaintenanceDes_Title,
       d.MaintenanceDes_PeriodId,
       d.MaintenanceDes_Question,
       d.MaintenanceDes_AgreeText,
       d.MaintenanceDes_Describtion
FROM VMaintenance m
INNER JOIN MaintenanceDescribtion d ON d.MaintenanceDes_MaintenanceID = m.Maintenance_id
GO

-- A laboratory's instrument maintenance with the plan.
CREATE VIEW VMaintenanceLabInfo AS
SELECT li.MaintenanceLabInfo_ID,
       li.MaintenanceLabInfo_LabCode,
       li.MaintenanceLabInfo_MantenanceID,
       li.MaintenanceLabInfo_LabInsID,
       m.Maintenance_id,
       m.Maintenance_CompanyId,
       m.Maintenance_CompnayInsId,
       m.Company_Name,
       m.CompanyIns_InsName
FROM MaintenanceLabInfo li
INNER JOIN VMaintenance m ON m.Maintenance_id = li.MaintenanceLabInfo_MantenanceID
GO

-- Documents with group, subgroup and laboratory.
CREATE VIEW VDOC AS
SELECT d.Document_ID,
       d.Document_SubID,
       d.Document_LabCode,
       d.Document_Group,
       d.Document_SubGroup,
       d.Document_SourceCode,
       d.Document_DesCribtion,
       d.Document_CreateDate,
       d.Document_RepaetDate,
       d.Document_Mtozie,
       d.Document_Permision,
       d.Document_UpdateActive,
       d.Document_Title,
       d.Document_SRCode,
       d.UpdateDescribtion,
       d.DeleteDescribtion,
       g.DocGroup_Name,
       g.DocGroup_Rate,
       s.DocSubGroup_Name,
       d.Document_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM doc d
LEFT JOIN docGroup g ON g.DocGroup_Id = d.Document_Group
LEFT JOIN docSubGroup s ON s.DocSubGroup_ID = d.Document_SubGroup
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = d.Document_LabCode
GO

-- Text documents with their parts.
CREATE VIEW DOCR AS
SELECT d.Document_ID,
       d.Document_Content,
       d.Document_CreateDate,
       d.Document_RepaetDate,
       d.Document_Mtozie,
       d.Document_Group,
       d.Document_SourceCode,
       d.Document_Type,
       d.DeleteDescribtion,
       c.DContent_Id,
       c.DContent_DocId,
       c.DContent_Title,
       c.DContent_Body,
       c.DContent_Position
FROM LDocument d
LEFT JOIN DocContent c ON c.DContent_DocId = d.Document_ID
GO

-- Precision checks with the laboratory.
CREATE VIEW VPercision AS
SELECT p.Percision_Code,
       p.Percision_LabCode,
       p.Percision_Date,
       p.Percision_User,
       p.Percision_Status,
       p.Percision_Test,
       p.Percision_Error,
       p.DeleteDescribtion,
       p.Percision_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM Percision p
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = p.Percision_LabCode
GO

-- Precision values with their check.
CREATE VIEW VPercisionValue AS
SELECT v.PercisionValue_id,
       v.PercisionValue_PercisionCode,
       v.PercisionValue_LabCode,
       v.PercisionValue_Value,
       p.Percision_Code,
       p.Percision_LabCode,
       p.Percision_Date,
       p.Percision_User,
       p.Percision_Status,
       p.Percision_Test,
       p.Percision_Error,
       p.DeleteDescribtion,
       v.PercisionValue_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM PercisionValue v
INNER JOIN Percision p ON p.Percision_Code = v.PercisionValue_PercisionCode AND p.Percision_LabCode = v.PercisionValue_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = v.PercisionValue_LabCode
GO

-- T-test runs with the laboratory and instrument.
CREATE VIEW Vtbrittin AS
SELECT t.TBrittin_Code,
       t.TBrittin_LabCode,
       t.TBrittin_insCode,
       t.TBrittin_Date,
       t.TBrittin_Value,
       t.TBrittin_Status,
       t.DeleteDescribtion,
       t.TBrittin_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code,
       i.Instrument_Name,
       i.Instrument_SerialNo
FROM tbrittin t
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = t.TBrittin_LabCode
LEFT JOIN Instrument i ON i.Instrument_Code = t.TBrittin_insCode AND i.Instrument_LabCode = t.TBrittin_LabCode
GO

-- T-test values with their run.
CREATE VIEW VtbrittinValue AS
SELECT v.TBrittinValue_LabCode,
       v.TBrittinValue_TBCode,
       v.TBrittinValue_Pcode,
       v.TBrittinValue_Test,
       v.TBrittinValue_Value1,
       v.TBrittinValue_Value2,
       v.TBrittinValue_Order,
       t.TBrittin_Code,
       t.TBrittin_LabCode,
       t.TBrittin_insCode,
       t.TBrittin_Date,
       t.TBrittin_Value,
       t.TBrittin_Status,
       t.DeleteDescribtion,
       v.TBrittinValue_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM tbrittinValue v
INNER JOIN tbrittin t ON t.TBrittin_Code = v.TBrittinValue_TBCode AND t.TBrittin_LabCode = v.TBrittinValue_LabCode
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = v.TBrittinValue_LabCode
GO

-- Bilirubinometer controls with the laboratory and instrument.
CREATE VIEW VQCBilirubinometer AS
SELECT q.QCBilirubinometer_Id,
       q.QCBilirubinometer_LabCode,
       q.QCBilirubinometer_Date,
       q.QCBilirubinometer_InsCode,
       q.QCBilirubinometer_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code,
       i.Instrument_Name,
       i.Instrument_SerialNo,
       i.Instrument_Type
FROM QCBilirubinometer q
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = q.QCBilirubinometer_LabCode
LEFT JOIN Instrument i ON i.Instrument_Code = q.QCBilirubinometer_InsCode AND i.Instrument_LabCode = q.QCBilirubinometer_LabCode
GO

-- Centrifuge controls with the laboratory and instrument.
CREATE VIEW VQCCentrifiug AS
SELECT q.QCCentrifiug_Id,
       q.QCCentrifiug_LabCode,
       q.QCCentrifiug_Date,
       q.QCCentrifiug_InsCode,
       q.QCCentrifiug_Form,
       q.QCCentrifiug_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code,
       i.Instrument_Name,
       i.Instrument_SerialNo,
       i.Instrument_Type
FROM QCCentrifiug q
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = q.QCCentrifiug_LabCode
LEFT JOIN Instrument i ON i.Instrument_Code = q.QCCentrifiug_InsCode AND i.Instrument_LabCode = q.QCCentrifiug_LabCode
GO

-- ESR reader controls with the laboratory and instrument.
CREATE VIEW VQCESRReader AS
SELECT q.QCESRReader_Id,
       q.QCESRReader_LabCode,
       q.QCESRReader_Date,
       q.QCESRReader_InsCode,
       q.QCESRReader_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code,
       i.Instrument_Name,
       i.Instrument_SerialNo,
       i.Instrument_Type
FROM QCESRReader q
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = q.QCESRReader_LabCode
LEFT JOIN Instrument i ON i.Instrument_Code = q.QCESRReader_InsCode AND i.Instrument_LabCode = q.QCESRReader_LabCode
GO

-- Control serums with the company name and whether one is the default of its level.
CREATE VIEW VSerumControl AS
SELECT s.SerumControl_Serial,
       s.SerumControl_LabCode,
       s.SerumControl_Level,
       s.SerumControl_Name,
       s.SerumControl_Company,
       s.SerumControl_Type,
       s.SerumControl_SD,
       s.SerumControl_Form,
       s.SerumControl_Description,
       s.DeleteDescribtion,
       s.SerumControl_LabCode AS Laboratory_Code,
       c.Company_Name,
       ISNULL(d.SerumControlDefualt_Defualt, N'False') AS SerumControl_Defualt
FROM SerumControl s
LEFT JOIN Company c ON c.Company_ID = s.SerumControl_Company
LEFT JOIN SerumControlDefualt d ON d.SerumControlDefualt_Id = (SELECT MAX(d2.SerumControlDefualt_Id) FROM SerumControlDefualt d2 WHERE d2.SerumControlDefualt_SCCode = s.SerumControl_Serial AND d2.SerumControlDefualt_Company = s.SerumControl_Company AND d2.SerumControlDefualt_LabCode = s.SerumControl_LabCode)
GO

-- The tests of each control serum (target, limits, CV, bias).
CREATE VIEW VSerumControlTest AS
SELECT t.SerumControlTest_id,
       t.SerumControlTest_SCCode,
       t.SerumControlTest_LabCode,
       t.SerumControlTest_TestCode,
       t.SerumControlTest_TestName,
       t.SerumControlTest_Metude,
       t.SerumControlTest_Company,
       t.SerumControlTest_Unit,
       t.SerumControlTest_Target,
       t.SerumControlTest_Min,
       t.SerumControlTest_Max,
       t.SerumControlTest_2SD,
       t.SerumControlTest_CV,
       t.SerumControlTest_Bias,
       t.SerumControlTest_Active,
       t.SerumControlTest_Order,
       s.SerumControl_Serial,
       s.SerumControl_LabCode,
       s.SerumControl_Level,
       s.SerumControl_Name,
       s.SerumControl_Company,
       s.SerumControl_Type,
       s.SerumControl_SD,
       s.SerumControl_Form,
       s.SerumControl_Description,
       s.DeleteDescribtion,
       s.SerumControl_LabCode AS Laboratory_Code
FROM SerumControlTest t
INNER JOIN SerumControl s ON s.SerumControl_Serial = t.SerumControlTest_SCCode AND s.SerumControl_Company = t.SerumControlTest_Company AND s.SerumControl_LabCode = t.SerumControlTest_LabCode
GO

-- Control serums registered in a laboratory (start, end, default, state).
CREATE VIEW VSerumControlInlab AS
SELECT i.SerumControlInLab_Serial,
       i.SerumControlInLab_LabCode,
       i.SerumControlInLab_Company,
       i.SerumControlInLab_StartDate,
       i.SerumControlInLab_EndDate,
       i.SerumControlInLab_Defualt,
       i.SerumControlInLab_Form,
       i.SerumControlInLab_State,
       i.SerumControlInLab_Description,
       i.SerumControlInLab_AddedByUserId,
       i.SerumControlInLab_AddedByName,
       i.SerumControlInLab_AddedAt,
       i.SerumControlInLab_Serial AS SerumControl_Serial,
       i.SerumControlInLab_Company AS SerumControl_Company,
       i.SerumControlInLab_Form AS SerumControl_Form,
       i.SerumControlInLab_LabCode AS Laboratory_Code,
       s.SerumControl_Level,
       s.SerumControl_Name,
       s.SerumControl_Type,
       s.SerumControl_SD,
       s.SerumControl_Description,
       c.Company_Name
FROM SerumControlInLab i
LEFT JOIN SerumControl s ON s.SerumControl_Serial = i.SerumControlInLab_Serial AND s.SerumControl_Company = i.SerumControlInLab_Company AND s.SerumControl_LabCode = i.SerumControlInLab_LabCode
LEFT JOIN Company c ON c.Company_ID = i.SerumControlInLab_Company
GO

-- The tests of the control serums registered in a laboratory, under the SerumControlTest names that the QC forms read,
-- with the TEa of the CILA test that the laboratory has active for the test (0 when none).
CREATE VIEW VSerumControlinlabTest AS
SELECT t.SerumControlInLabTest_SCCode,
       t.SerumControlInLabTest_Company,
       t.SerumControlInLabTest_LabCode,
       t.SerumControlInLabTest_TestCode,
       t.SerumControlInLabTest_TestName,
       t.SerumControlInLabTest_Metude,
       t.SerumControlInLabTest_Order,
       t.SerumControlInLabTest_Source,
       t.SerumControlInLabTest_Unit,
       t.SerumControlInLabTest_Target,
       t.SerumControlInLabTest_Min,
       t.SerumControlInLabTest_Max,
       t.SerumControlInLabTest_2SD,
       t.SerumControlInLabTest_CV,
       t.SerumControlInLabTest_Bias,
       t.SerumControlInLabTest_Active,
       i.SerumControlInLab_Serial,
       i.SerumControlInLab_LabCode,
       i.SerumControlInLab_Company,
       i.SerumControlInLab_StartDate,
       i.SerumControlInLab_EndDate,
       i.SerumControlInLab_Defualt,
       i.SerumControlInLab_Form,
       i.SerumControlInLab_State,
       i.SerumControlInLab_Description,
       i.SerumControlInLab_AddedByUserId,
       i.SerumControlInLab_AddedByName,
       i.SerumControlInLab_AddedAt,
       i.SerumControlInLab_Serial AS SerumControl_Serial,
       i.SerumControlInLab_Company AS SerumControl_Company,
       i.SerumControlInLab_Form AS SerumControl_Form,
       i.SerumControlInLab_LabCode AS Laboratory_Code,
       t.SerumControlInLabTest_SCCode AS SerumControlTest_SCCode,
       t.SerumControlInLabTest_Company AS SerumControlTest_Company,
       t.SerumControlInLabTest_TestCode AS SerumControlTest_TestCode,
       t.SerumControlInLabTest_Metude AS SerumControlTest_Metude,
       t.SerumControlInLabTest_Unit AS SerumControlTest_Unit,
       t.SerumControlInLabTest_Target AS SerumControlTest_Target,
       t.SerumControlInLabTest_Min AS SerumControlTest_Min,
       t.SerumControlInLabTest_Max AS SerumControlTest_Max,
       t.SerumControlInLabTest_2SD AS SerumControlTest_2SD,
       t.SerumControlInLabTest_CV AS SerumControlTest_CV,
       t.SerumControlInLabTest_Bias AS SerumControlTest_Bias,
       t.SerumControlInLabTest_Active AS SerumControlTest_Active,
       s.SerumControl_Level,
       s.SerumControl_Name,
       s.SerumControl_Type,
       s.SerumControl_SD,
       s.SerumControl_Description,
       c.Company_Name,
       mn.TestMetudeName_Name,
       q.QCTest_ShortName,
       ISNULL((SELECT TOP 1 qt.QCTest_TE FROM QCCILATestInLab a INNER JOIN QCCILATest qt ON qt.QCTest_Id = a.QCCILATestInLab_QCTestId
               WHERE a.QCCILATestInLab_LabCode = i.SerumControlInLab_LabCode AND qt.QCTest_TestCode = t.SerumControlInLabTest_TestCode
                 AND (a.QCCILATestInLab_EndDate IS NULL OR a.QCCILATestInLab_EndDate = N'') ORDER BY a.QCCILATestInLab_StartDate DESC), N'0') AS QCTest_TE
FROM SerumControlInLabTest t
INNER JOIN SerumControlInLab i ON i.SerumControlInLab_Serial = t.SerumControlInLabTest_SCCode AND i.SerumControlInLab_Company = t.SerumControlInLabTest_Company AND i.SerumControlInLab_LabCode = t.SerumControlInLabTest_LabCode
LEFT JOIN SerumControl s ON s.SerumControl_Serial = i.SerumControlInLab_Serial AND s.SerumControl_Company = i.SerumControlInLab_Company AND s.SerumControl_LabCode = i.SerumControlInLab_LabCode
LEFT JOIN Company c ON c.Company_ID = i.SerumControlInLab_Company
LEFT JOIN TestMetudeName mn ON mn.TestMetudeName_Id = t.SerumControlInLabTest_Metude
LEFT JOIN QCCILATest q ON q.QCTest_Id = (SELECT MIN(q2.QCTest_Id) FROM QCCILATest q2 WHERE q2.QCTest_TestCode = t.SerumControlInLabTest_TestCode)
GO

-- Daily analyte QC runs with the serum, company and instrument.
CREATE VIEW VQCBio AS
SELECT b.QCBio_Id,
       b.QCBio_LabCode,
       b.QCBio_InsSerial,
       b.QCBio_Date,
       b.QCBio_Serum,
       b.QCBio_SerumCompany,
       b.QCBio_Run,
       b.QCBio_KitCode,
       b.QCBio_Form,
       b.UpdateDescribtion,
       b.DeleteDescribtion,
       b.QCBio_LabCode AS Laboratory_Code,
       s.SerumControl_Serial,
       s.SerumControl_Company,
       s.SerumControl_Level,
       s.SerumControl_Name,
       s.SerumControl_Type,
       s.SerumControl_SD,
       c.Company_Name,
       i.Instrument_Code,
       i.Instrument_Name,
       i.Instrument_SerialNo,
       i.Instrument_Type,
       it.InsType_NameFa
FROM QCBiochemistry b
LEFT JOIN SerumControl s ON s.SerumControl_Serial = b.QCBio_Serum AND s.SerumControl_Company = b.QCBio_SerumCompany AND s.SerumControl_LabCode = b.QCBio_LabCode
LEFT JOIN Company c ON c.Company_ID = b.QCBio_SerumCompany
LEFT JOIN Instrument i ON i.Instrument_Code = b.QCBio_InsSerial AND i.Instrument_LabCode = b.QCBio_LabCode
LEFT JOIN InsType it ON it.InsType_Code = i.Instrument_Type
GO

-- The test values of the daily QC runs with the run, serum, method name and analyte; Test_Name is "analyte # method_method name"
-- and serumCompany the serum's serial, as the review chart and the fixed-data form split them.
CREATE VIEW VQBioTest AS
SELECT t.QCBioTest_Id,
       t.QCBio_LabCode,
       t.QCBioTest_QCID,
       t.QCBio_Test,
       t.QCBio_TestMetude,
       t.QCBio_Value,
       t.QCBio_Changed,
       b.QCBio_Id,
       b.QCBio_InsSerial,
       b.QCBio_Date,
       b.QCBio_Serum,
       b.QCBio_SerumCompany,
       b.QCBio_Run,
       b.QCBio_KitCode,
       b.QCBio_Form,
       b.UpdateDescribtion,
       b.DeleteDescribtion,
       b.Laboratory_Code,
       b.SerumControl_Serial,
       b.SerumControl_Company,
       b.SerumControl_Level,
       b.SerumControl_Name,
       b.SerumControl_Type,
       b.SerumControl_SD,
       b.Company_Name,
       b.Instrument_Code,
       b.Instrument_Name,
       b.Instrument_SerialNo,
       b.Instrument_Type,
       b.InsType_NameFa,
       mn.TestMetudeName_Name,
       ts.Test_ShortName,
       ts.Test_FullName,
       q.QCTest_Analyte,
       q.QCTest_ShortName,
       q.QCTEST_VITest,
       q.QCTest_TE,
       ISNULL(q.QCTest_Analyte, t.QCBio_Test) + N'  #   ' + t.QCBio_TestMetude + N'_' + ISNULL(mn.TestMetudeName_Name, N'') AS Test_Name,
       b.QCBio_Serum AS serumCompany
FROM QCBioTest t
INNER JOIN VQCBio b ON b.QCBio_Id = t.QCBioTest_QCID AND b.QCBio_LabCode = t.QCBio_LabCode
LEFT JOIN TestMetudeName mn ON mn.TestMetudeName_Id = t.QCBio_TestMetude
LEFT JOIN Test ts ON ts.Test_Code = t.QCBio_Test
LEFT JOIN QCCILATest q ON q.QCTest_Id = (SELECT MIN(q2.QCTest_Id) FROM QCCILATest q2 WHERE q2.QCTest_TestCode = t.QCBio_Test)
GO

-- The CILA / TEa test catalogue under its QCTest name.
CREATE VIEW QCTest AS
SELECT q.QCTest_Id,
       q.QCTest_TestCode,
       q.QCTest_Standard,
       q.QCTest_Analytetype,
       q.QCTest_Analyte,
       q.QCTest_ShortName,
       q.QCTEST_VITest,
       q.QCTest_TestMetudeBias,
       q.QCTest_TestMetudeCV,
       q.QCTest_CVI,
       q.QCTest_CVg,
       q.QCTest_I,
       q.QCTest_B,
       q.QCTest_TE,
       q.QCTest_TestCode AS QCTest_Code
FROM QCCILATest q
GO

-- Tests with their group name.
CREATE VIEW VTest AS
SELECT t.Test_Code,
       t.Test_MeliCode,
       t.Test_Group,
       t.Test_ShortName,
       t.Test_FullName,
       t.Test_FullNameFA,
       t.Test_RelatedTest,
       t.Test_SubTest,
       t.Test_SOP,
       t.Test_Emergency,
       t.Test_SampleType,
       t.Test_SampleVolume,
       t.Test_Unit,
       t.Test_AntiCoag,
       t.Test_PTub,
       t.Test_PTemp,
       t.Test_PTime,
       t.Test_Limitation,
       t.Test_ATube,
       t.Test_ATemp,
       t.Test_ATime,
       t.Test_ADO,
       t.Test_Mekanizm,
       t.Test_Instrument,
       t.Test_Reject,
       t.Test_GlanceEN,
       t.Test_GlanceFA,
       t.Test_TheTestSampleEN,
       t.Test_TheTestSampleFA,
       t.Test_RefrenceEN,
       t.Test_RefrenceFA,
       t.Test_RelativeValue,
       t.Test_LastUpdate,
       t.Test_CalUnit,
       t.Test_Dore,
       t.Test_Storage,
       t.Test_Transport,
       t.Test_Qualification,
       t.Test_Technical,
       t.Test_Professional,
       t.Test_LocalCode,
       t.DeleteDescribtion,
       g.TestGroup_Group
FROM Test t
LEFT JOIN TestGroup g ON g.TestGroup_Code = t.Test_Group
GO

-- Tests with their activation (local code) in a laboratory.
CREATE VIEW TActiveR AS
SELECT t.Test_Code,
       t.Test_MeliCode,
       t.Test_Group,
       t.Test_ShortName,
       t.Test_FullName,
       t.Test_FullNameFA,
       t.Test_RelatedTest,
       t.Test_SubTest,
       t.Test_SOP,
       t.Test_Emergency,
       t.Test_SampleType,
       t.Test_SampleVolume,
       t.Test_Unit,
       t.Test_AntiCoag,
       t.Test_PTub,
       t.Test_PTemp,
       t.Test_PTime,
       t.Test_Limitation,
       t.Test_ATube,
       t.Test_ATemp,
       t.Test_ATime,
       t.Test_ADO,
       t.Test_Mekanizm,
       t.Test_Instrument,
       t.Test_Reject,
       t.Test_GlanceEN,
       t.Test_GlanceFA,
       t.Test_TheTestSampleEN,
       t.Test_TheTestSampleFA,
       t.Test_RefrenceEN,
       t.Test_RefrenceFA,
       t.Test_RelativeValue,
       t.Test_LastUpdate,
       t.Test_CalUnit,
       t.Test_Dore,
       t.Test_Storage,
       t.Test_Transport,
       t.Test_Qualification,
       t.Test_Technical,
       t.Test_Professional,
       t.Test_LocalCode,
       t.DeleteDescribtion,
       g.TestGroup_Group,
       a.TActive_Id,
       a.TActive_TestCode,
       a.TActive_LocalCode,
       a.TActive_LabCode,
       a.TActive_LabCode AS Laboratory_Code
FROM Test t
LEFT JOIN TestGroup g ON g.TestGroup_Code = t.Test_Group
LEFT JOIN TActive a ON a.TActive_TestCode = t.Test_Code
GO

-- Tests sent to other laboratories.
CREATE VIEW TSentR AS
SELECT s.TID,
       s.TSent_TestCode,
       s.TSent_LabratoryCode,
       s.TSent_ToLabratoryCode,
       s.TSent_LabratoryName,
       s.TSent_Date,
       s.TSentPesent,
       s.TSent_Tariff,
       t.Test_Code,
       t.Test_Group,
       t.Test_ShortName,
       t.Test_FullName,
       t.Test_FullNameFA,
       s.TSent_LabratoryCode AS Laboratory_Code
FROM TSent s
LEFT JOIN Test t ON t.Test_Code = s.TSent_TestCode
GO

-- Test methods with their test and limits.
CREATE VIEW VTestMetudeAll AS
SELECT m.TestMetude_Id,
       m.TestMetude_TestCode,
       m.TestMetude_Title,
       m.TestMetude_CV,
       m.TestMetude_Bias,
       t.Test_ShortName,
       t.Test_FullName,
       t.Test_Group,
       l.TestMetudeLimit_id,
       l.TestMetudeLimit_MetudeId,
       l.TestMetudeLimit_Lower,
       l.TestMetudeLimit_Upper,
       l.TestMetudeLimit_TextValue
FROM TestMetude m
LEFT JOIN Test t ON t.Test_Code = m.TestMetude_TestCode
LEFT JOIN TestMetudeLimit l ON l.TestMetudeLimit_MetudeId = m.TestMetude_Id
GO

-- The tests of each test group.
CREATE VIEW VTGroupTest AS
SELECT gt.TGroupTest_Id,
       gt.TGroupTest_TGroupCode,
       gt.TGroupTest_LabCode,
       gt.TGroupTest_TestCode,
       gt.TGroupTest_TestMetude,
       g.TGroup_Code,
       g.TGroup_LabCode,
       g.TGroup_Name,
       t.Test_ShortName,
       t.Test_FullName
FROM TGroupTest gt
INNER JOIN TGroup g ON g.TGroup_Code = gt.TGroupTest_TGroupCode AND g.TGroup_LabCode = gt.TGroupTest_LabCode
LEFT JOIN Test t ON t.Test_Code = gt.TGroupTest_TestCode
GO

-- Work groups with the laboratory.
CREATE VIEW workgroupR AS
SELECT w.WG_Code,
       w.WG_LabCode,
       w.WG_Name,
       w.DeleteDescribtion,
       w.WG_LabCode AS Laboratory_Code,
       lab.Laboratory_Name,
       lab.University_Code,
       lab.County_Code,
       lab.Province_Code
FROM workgroup w
LEFT JOIN V_Laboratory lab ON lab.Laboratory_Code = w.WG_LabCode
GO

-- The personnel of each work group with their post.
CREATE VIEW VWGPersonel AS
SELECT wp.WGPersonel_WGCode,
       wp.WGPersonel_Pcode,
       wp.WGPersonel_LabCode,
       wp.WGPersonel_Semat,
       w.WG_Code,
       w.WG_LabCode,
       w.WG_Name,
       w.DeleteDescribtion,
       pr.Personel_MeliCode,
       pr.PersonelName,
       pr.Personel_Name
FROM WGPersonel wp
INNER JOIN workgroup w ON w.WG_Code = wp.WGPersonel_WGCode AND w.WG_LabCode = wp.WGPersonel_LabCode
LEFT JOIN Personel_R pr ON pr.Personel_MeliCode = wp.WGPersonel_Pcode AND pr.Personel_LabCode = wp.WGPersonel_LabCode
GO

-- Pending thermometer data rows to send (WSConnector).
CREATE VIEW VthermDataSend AS
SELECT e.EventColumnKey AS wherecode
FROM EventLog e
WHERE e.EventTableName = N'ThermData' AND e.EventStatus = 0
GO

-- Pending thermometer status rows to send (WSConnector).
CREATE VIEW VThermStatusSend AS
SELECT e.EventColumnKey AS wherecode
FROM EventLog e
WHERE e.EventTableName = N'ThermStatus' AND e.EventStatus = 0
GO
