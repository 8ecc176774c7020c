-- Tables of the laboratory QC database (SQL Server).
-- Columns as the program writes and reads them; most values are kept as text, as the code writes them.


-- Laboratory, location

CREATE TABLE Province (
    Province_Code nvarchar(50) NOT NULL,
    Province_Name nvarchar(max) NULL,
    PRIMARY KEY (Province_Code)
)
GO

CREATE TABLE University (
    University_Code nvarchar(50) NOT NULL,
    University_Name nvarchar(max) NULL,
    University_ProvinceCode nvarchar(50) NULL,
    PRIMARY KEY (University_Code)
)
GO

CREATE TABLE County (
    County_Code nvarchar(50) NOT NULL,
    County_Name nvarchar(max) NULL,
    County_UniversityCode nvarchar(50) NULL,
    PRIMARY KEY (County_Code)
)
GO

CREATE TABLE Country (
    Country_Code nvarchar(50) NOT NULL,
    Country_Name nvarchar(max) NULL,
    PRIMARY KEY (Country_Code)
)
GO

CREATE TABLE Laboratory (
    Laboratory_Code nvarchar(50) NOT NULL,
    Laboratory_UniversityCode nvarchar(50) NULL,
    Laboratory_CountyCode nvarchar(50) NULL,
    Laboratory_Province nvarchar(50) NULL,
    Laboratory_Name nvarchar(max) NULL,
    Laboratory_Rate nvarchar(50) NULL,
    Laboratory_Fanni nvarchar(max) NULL,
    Laboratory_Madrak nvarchar(max) NULL,
    Laboratory_StartYear nvarchar(max) NULL,
    Laboratory_MNumber nvarchar(max) NULL,
    Laboratory_ActiveShift nvarchar(max) NULL,
    Laboratory_Tel nvarchar(max) NULL,
    Laboratory_Address nvarchar(max) NULL,
    Laboratory_Active nvarchar(50) NULL,
    Laboratory_Type nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Laboratory_Code)
)
GO

CREATE TABLE LabInfo (
    LabInfo_Dbver nvarchar(50) NULL,
    LabOtherInfo nvarchar(max) NULL,
    AutoBackUpDrive nvarchar(max) NULL
)
GO

CREATE TABLE LabLog (
    LabLog_LabCode nvarchar(50) NOT NULL,
    LabLog_Logid nvarchar(50) NULL,
    LabLog_LastReciveUpdate nvarchar(max) NULL,
    LabLog_LastSendUpdate nvarchar(max) NULL,
    PRIMARY KEY (LabLog_LabCode)
)
GO

CREATE TABLE LabSettingWorkingTime (
    LabSettingWorkingTime_LabCode nvarchar(50) NOT NULL,
    LabSetting_WorkingDay nvarchar(50) NOT NULL,
    LabSetting_WorkingMTime nvarchar(max) NULL,
    LabSetting_WorkingATime nvarchar(max) NULL,
    LabSetting_WorkingMPazireshTime nvarchar(max) NULL,
    LabSetting_WorkingAPazireshTime nvarchar(max) NULL,
    LabSetting_NemonegirCount nvarchar(max) NULL,
    LabSetting_NeoneGiriTime nvarchar(max) NULL,
    PRIMARY KEY (LabSettingWorkingTime_LabCode, LabSetting_WorkingDay)
)
GO

CREATE TABLE LabSettingPersonelPaziresh (
    LabSettingPazireshPersonel_LabCode nvarchar(50) NOT NULL,
    LabSetting_PazireshMeliCode nvarchar(50) NOT NULL,
    PRIMARY KEY (LabSettingPazireshPersonel_LabCode, LabSetting_PazireshMeliCode)
)
GO

CREATE TABLE LabSettingNemonegir (
    LabSettingNemoneGir_LabCode nvarchar(50) NOT NULL,
    LabSetting_NemonegirMeliCode nvarchar(50) NOT NULL,
    PRIMARY KEY (LabSettingNemoneGir_LabCode, LabSetting_NemonegirMeliCode)
)
GO

CREATE TABLE DefaultCost (
    GharbalDCost_id nvarchar(50) NOT NULL,
    GharbalDCost_LabCode nvarchar(50) NOT NULL,
    GharbalDCost_Des nvarchar(max) NULL,
    GharbalDCost_Cost nvarchar(max) NULL,
    PRIMARY KEY (GharbalDCost_id, GharbalDCost_LabCode)
)
GO


-- Event log and sync

CREATE TABLE Event (
    EventId int IDENTITY(1,1) NOT NULL,
    EventName nvarchar(max) NULL,
    EventUser nvarchar(50) NULL,
    EventDate nvarchar(50) NULL,
    EventTime nvarchar(50) NULL,
    PRIMARY KEY (EventId)
)
GO

CREATE TABLE EventLog (
    EventlogId bigint IDENTITY(1,1) NOT NULL,
    EventType int NULL,
    EventStatus int NULL,
    EventTableName nvarchar(50) NULL,
    EventColumnKey nvarchar(max) NULL,
    EventCommandIndex nvarchar(50) NULL,
    EventCommand nvarchar(max) NULL,
    EventLabCode nvarchar(50) NULL,
    EventRate nvarchar(50) NULL,
    EventReciver nvarchar(50) NULL,
    PRIMARY KEY (EventlogId)
)
GO

CREATE TABLE Rezerv (
    Rezerv_Code nvarchar(50) NULL,
    Rezerv_Table nvarchar(50) NULL,
    Rezerv_User nvarchar(50) NULL,
    Rezerv_Id nvarchar(50) NULL
)
GO

CREATE TABLE CodeInDb (
    TbName nvarchar(50) NULL,
    TbValue nvarchar(50) NULL
)
GO

CREATE TABLE QcMasterSyncCatalog (
    EntityKey nvarchar(50) NOT NULL,
    ScopeKey nvarchar(50) NOT NULL,
    LabCode nvarchar(50) NOT NULL,
    ContentHash nvarchar(max) NULL,
    EntityRowCount int NULL,
    PulledAt datetime NULL,
    PRIMARY KEY (LabCode, EntityKey, ScopeKey)
)
GO

CREATE TABLE QcIControlSyncSnapshot (
    EntityKind nvarchar(50) NOT NULL,
    Code nvarchar(50) NOT NULL,
    ContentHash nvarchar(max) NULL,
    PulledAt datetime NULL,
    PRIMARY KEY (EntityKind, Code)
)
GO

CREATE TABLE QcSerumSyncSnapshot (
    FormId nvarchar(50) NOT NULL,
    Serial nvarchar(50) NOT NULL,
    Company nvarchar(50) NOT NULL,
    ContentHash nvarchar(max) NULL,
    PulledAt datetime NULL,
    PRIMARY KEY (FormId, Serial, Company)
)
GO


-- Users and roles

CREATE TABLE UserAccount (
    User_Id nvarchar(50) NULL,
    User_Username nvarchar(50) NOT NULL,
    User_LabCode nvarchar(50) NOT NULL,
    User_Password nvarchar(max) NULL,
    User_WinPermision nvarchar(50) NULL,
    User_WebPermision nvarchar(50) NULL,
    User_MobPermision nvarchar(50) NULL,
    User_Role nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (User_Username, User_LabCode)
)
GO

CREATE TABLE UserInRole (
    UserRole_Id nvarchar(50) NULL,
    UserRole_UserName nvarchar(50) NULL,
    UserRole_LabCode nvarchar(50) NULL,
    UserRole_RoleId nvarchar(50) NULL
)
GO

CREATE TABLE Role (
    Role_id nvarchar(50) NOT NULL,
    Role_Name nvarchar(max) NULL,
    Role_LabCode nvarchar(50) NOT NULL,
    Role_SecurityCode nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Role_id, Role_LabCode)
)
GO

CREATE TABLE Permissions (
    PermissionID int IDENTITY(1,1) NOT NULL,
    LabCode nvarchar(50) NULL,
    PermissionName nvarchar(50) NULL,
    Description nvarchar(max) NULL,
    PRIMARY KEY (PermissionID)
)
GO

CREATE TABLE RolePermissions (
    RoleID nvarchar(50) NULL,
    PermissionID nvarchar(50) NULL,
    PermissionLabCode nvarchar(50) NULL
)
GO

CREATE TABLE UserSetting (
    Username nvarchar(50) NOT NULL,
    wallpaper nvarchar(max) NULL,
    music nvarchar(max) NULL,
    skin nvarchar(max) NULL,
    pan nvarchar(max) NULL,
    mskin nvarchar(max) NULL,
    PRIMARY KEY (Username)
)
GO

CREATE TABLE UserGroup (
    UserGroup_Id nvarchar(50) NOT NULL,
    UserGroup_LabCode nvarchar(50) NOT NULL,
    UserGroup_Name nvarchar(max) NULL,
    UserGroup_Describtion nvarchar(max) NULL,
    PRIMARY KEY (UserGroup_Id, UserGroup_LabCode)
)
GO

CREATE TABLE UserGroupMember (
    UserGroupMember_PCode nvarchar(50) NOT NULL,
    UserGroupMember_LabCode nvarchar(50) NOT NULL,
    UserGroupMember_GroupId nvarchar(50) NOT NULL,
    PRIMARY KEY (UserGroupMember_GroupId, UserGroupMember_LabCode, UserGroupMember_PCode)
)
GO


-- Personnel

CREATE TABLE Person (
    Person_MeliCode nvarchar(50) NOT NULL,
    Person_Name nvarchar(max) NULL,
    Person_LName nvarchar(max) NULL,
    Person_NameL nvarchar(max) NULL,
    Person_LNameL nvarchar(max) NULL,
    Person_RecognitionCode nvarchar(max) NULL,
    Person_FatherName nvarchar(max) NULL,
    Person_Birthday nvarchar(max) NULL,
    Person_BirthLocation nvarchar(max) NULL,
    Person_Sex nvarchar(max) NULL,
    Person_IssuanceLocation nvarchar(max) NULL,
    Person_Nation nvarchar(max) NULL,
    Person_Ismarried nvarchar(max) NULL,
    Person_Ostan nvarchar(max) NULL,
    Person_Shahrestan nvarchar(max) NULL,
    Person_Mantaghe nvarchar(max) NULL,
    Person_Address nvarchar(max) NULL,
    Person_Tel nvarchar(max) NULL,
    Person_Mobail nvarchar(max) NULL,
    Person_Mobailtype nvarchar(max) NULL,
    Person_Madrak nvarchar(max) NULL,
    Person_MadrakYear nvarchar(max) NULL,
    Person_Reshte nvarchar(max) NULL,
    Person_University nvarchar(max) NULL,
    Person_Sarbazi nvarchar(max) NULL,
    Person_BloodGroup nvarchar(max) NULL,
    Person_DrugSensitivity nvarchar(max) NULL,
    Person_FamilyCount nvarchar(max) NULL,
    Person_Pass nvarchar(max) NULL,
    Person_Image nvarchar(max) NULL,
    PRIMARY KEY (Person_MeliCode)
)
GO

CREATE TABLE Personel (
    Personel_MeliCode nvarchar(50) NOT NULL,
    Personel_LabCode nvarchar(50) NOT NULL,
    Personel_Wage nvarchar(max) NULL,
    Personel_Nesbat nvarchar(max) NULL,
    Personel_Job nvarchar(max) NULL,
    Personel_JobAdress nvarchar(max) NULL,
    Personel_EmployType nvarchar(max) NULL,
    Personel_EmployCode nvarchar(max) NULL,
    Personel_EmploySDate nvarchar(max) NULL,
    Personel_EmployEDate nvarchar(max) NULL,
    Personel_PosteSazemani nvarchar(max) NULL,
    Personel_PoolDate nvarchar(max) NULL,
    Personel_PoolResult nvarchar(max) NULL,
    Personel_AndroidPass nvarchar(max) NULL,
    Personel_Image varbinary(max) NULL,
    Personel_Win bit NULL,
    Personel_Mob bit NULL,
    Personel_Web bit NULL,
    Personel_Role nvarchar(max) NULL,
    UpdateDescribtion nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Personel_MeliCode, Personel_LabCode)
)
GO

CREATE TABLE PersonelDoc (
    PersonelDoc_Id nvarchar(50) NULL,
    PersonelDoc_PCode nvarchar(50) NULL,
    PersonelDoc_LabCode nvarchar(50) NULL,
    PersonelDoc_Name nvarchar(max) NULL,
    PersonelDoc_Des nvarchar(max) NULL,
    PersonelDoc_Image varbinary(max) NULL,
    DeleteDescribtion nvarchar(max) NULL
)
GO

CREATE TABLE PersonelLog (
    PersonelLog_Id nvarchar(50) NOT NULL,
    PersonelLog_PCode nvarchar(50) NULL,
    PersonelLog_LabCode nvarchar(50) NULL,
    PersonelLog_Log nvarchar(max) NULL,
    PersonelLog_LogCode nvarchar(50) NULL,
    PersonelLog_Date nvarchar(50) NULL,
    PRIMARY KEY (PersonelLog_Id)
)
GO

CREATE TABLE Damage (
    Damage_Id nvarchar(50) NOT NULL,
    Damage_LabCode nvarchar(50) NOT NULL,
    Damage_PersonelCode nvarchar(50) NULL,
    Damage_Date nvarchar(50) NULL,
    Damage_By nvarchar(max) NULL,
    Damage_Describtion nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Damage_Id, Damage_LabCode)
)
GO

CREATE TABLE Vaccine (
    Vaccine_ID nvarchar(50) NOT NULL,
    Vaccine_LabCode nvarchar(50) NOT NULL,
    Vaccine_PersonelCode nvarchar(50) NULL,
    Vaccine_VaccineCode nvarchar(50) NULL,
    Vaccine_Type nvarchar(max) NULL,
    Vaccine_Date nvarchar(50) NULL,
    Vaccine_RepeatDate nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Vaccine_ID, Vaccine_LabCode)
)
GO

CREATE TABLE Education (
    Education_Code nvarchar(50) NOT NULL,
    Education_LabCode nvarchar(50) NOT NULL,
    Education_PersonelCode nvarchar(50) NULL,
    Education_Name nvarchar(max) NULL,
    Education_Date nvarchar(50) NULL,
    Education_Time nvarchar(50) NULL,
    Education_Location nvarchar(max) NULL,
    Education_Madrak nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Education_Code, Education_LabCode)
)
GO

CREATE TABLE workgroup (
    WG_Code nvarchar(50) NOT NULL,
    WG_LabCode nvarchar(50) NOT NULL,
    WG_Name nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (WG_Code, WG_LabCode)
)
GO

CREATE TABLE WGPersonel (
    WGPersonel_WGCode nvarchar(50) NOT NULL,
    WGPersonel_Pcode nvarchar(50) NOT NULL,
    WGPersonel_LabCode nvarchar(50) NOT NULL,
    WGPersonel_Semat nvarchar(max) NULL,
    PRIMARY KEY (WGPersonel_LabCode, WGPersonel_Pcode, WGPersonel_WGCode)
)
GO


-- Documents

CREATE TABLE doc (
    Document_ID nvarchar(50) NOT NULL,
    Document_SubID int NOT NULL,
    Document_LabCode nvarchar(50) NOT NULL,
    Document_Group nvarchar(max) NULL,
    Document_SubGroup nvarchar(max) NULL,
    Document_SourceCode nvarchar(max) NULL,
    Document_DesCribtion nvarchar(max) NULL,
    Document_CreateDate nvarchar(max) NULL,
    Document_RepaetDate nvarchar(max) NULL,
    Document_Mtozie nvarchar(max) NULL,
    Document_Permision nvarchar(max) NULL,
    Document_UpdateActive nvarchar(max) NULL,
    Document_Title nvarchar(max) NULL,
    Document_SRCode nvarchar(50) NULL,
    UpdateDescribtion nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Document_ID, Document_SubID, Document_LabCode)
)
GO

CREATE TABLE docGroup (
    DocGroup_Id nvarchar(50) NOT NULL,
    DocGroup_Name nvarchar(max) NULL,
    DocGroup_Rate nvarchar(max) NULL,
    PRIMARY KEY (DocGroup_Id)
)
GO

CREATE TABLE docSubGroup (
    DocSubGroup_ID nvarchar(50) NOT NULL,
    DocSubGroup_GroupId nvarchar(50) NULL,
    DocSubGroup_Name nvarchar(max) NULL,
    PRIMARY KEY (DocSubGroup_ID)
)
GO

CREATE TABLE docFile (
    DocFile_Id nvarchar(50) NOT NULL,
    DocFile_SubId nvarchar(50) NOT NULL,
    DocFile_LabCode nvarchar(50) NOT NULL,
    DocFile_Title nvarchar(max) NULL,
    DocFile_SRCode nvarchar(50) NULL,
    PRIMARY KEY (DocFile_Id, DocFile_SubId, DocFile_LabCode)
)
GO

CREATE TABLE docType (
    DocType_Id nvarchar(50) NOT NULL,
    DocType_SubGroupId nvarchar(50) NULL,
    DocType_Des nvarchar(max) NULL,
    PRIMARY KEY (DocType_Id)
)
GO

CREATE TABLE LDocument (
    Document_ID nvarchar(50) NOT NULL,
    Document_Content nvarchar(max) NULL,
    Document_CreateDate nvarchar(max) NULL,
    Document_RepaetDate nvarchar(max) NULL,
    Document_Mtozie nvarchar(max) NULL,
    Document_Group nvarchar(max) NULL,
    Document_SourceCode nvarchar(max) NULL,
    Document_Type nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Document_ID)
)
GO

CREATE TABLE DocContent (
    DContent_Id int IDENTITY(1,1) NOT NULL,
    DContent_DocId nvarchar(50) NULL,
    DContent_Title nvarchar(max) NULL,
    DContent_Body nvarchar(max) NULL,
    DContent_Position int NULL,
    PRIMARY KEY (DContent_Id)
)
GO


-- Companies, instruments, maintenance

CREATE TABLE CompanyIns (
    CompanyIns_Id nvarchar(50) NOT NULL,
    CompanyIns_CompanyId nvarchar(50) NULL,
    CompanyIns_InsName nvarchar(max) NULL,
    PRIMARY KEY (CompanyIns_Id)
)
GO

CREATE TABLE Maintenance (
    Maintenance_id nvarchar(50) NOT NULL,
    Maintenance_CompanyId nvarchar(50) NULL,
    Maintenance_CompnayInsId nvarchar(50) NULL,
    PRIMARY KEY (Maintenance_id)
)
GO

CREATE TABLE MaintenanceDescribtion (
    MaintenanceDes_id nvarchar(50) NOT NULL,
    MaintenanceDes_MaintenanceID nvarchar(50) NOT NULL,
    MaintenanceDes_Title nvarchar(max) NULL,
    MaintenanceDes_PeriodId nvarchar(max) NULL,
    MaintenanceDes_Question nvarchar(max) NULL,
    MaintenanceDes_AgreeText nvarchar(max) NULL,
    MaintenanceDes_Describtion nvarchar(max) NULL,
    PRIMARY KEY (MaintenanceDes_id, MaintenanceDes_MaintenanceID)
)
GO

CREATE TABLE MaintenanceLabInfo (
    MaintenanceLabInfo_ID nvarchar(50) NOT NULL,
    MaintenanceLabInfo_LabCode nvarchar(50) NOT NULL,
    MaintenanceLabInfo_MantenanceID nvarchar(50) NULL,
    MaintenanceLabInfo_LabInsID nvarchar(50) NULL,
    PRIMARY KEY (MaintenanceLabInfo_ID, MaintenanceLabInfo_LabCode)
)
GO

CREATE TABLE MaintenanceLabInfoDes (
    MaintenanceLabInfoDes_id nvarchar(50) NOT NULL,
    MaintenanceLabInfoDes_LabCode nvarchar(50) NOT NULL,
    MaintenanceLabInfoDes_MaintenanceLabInfoId nvarchar(50) NULL,
    MaintenanceLabInfoDes_MantenanceDesID nvarchar(50) NULL,
    MaintenanceLabInfoDes_Type nvarchar(max) NULL,
    MaintenanceLabInfoDes_Time nvarchar(max) NULL,
    MaintenanceLabInfoDes_Users nvarchar(max) NULL,
    PRIMARY KEY (MaintenanceLabInfoDes_id, MaintenanceLabInfoDes_LabCode)
)
GO

CREATE TABLE InsType (
    InsType_Code nvarchar(50) NOT NULL,
    InsType_LabCode nvarchar(50) NOT NULL,
    InsType_NameFa nvarchar(max) NULL,
    InsType_NameEn nvarchar(max) NULL,
    InsType_FormFa nvarchar(max) NULL,
    InsType_FormEn nvarchar(max) NULL,
    PRIMARY KEY (InsType_Code, InsType_LabCode)
)
GO

CREATE TABLE InsForm (
    InsForm_Code nvarchar(50) NOT NULL,
    InsForm_LabCode nvarchar(50) NOT NULL,
    InsForm_FormName nvarchar(max) NULL,
    InsForm_FormCode nvarchar(50) NULL,
    InsForm_Language nvarchar(50) NULL,
    PRIMARY KEY (InsForm_Code, InsForm_LabCode)
)
GO

CREATE TABLE SabtType (
    SabtType_Code nvarchar(50) NOT NULL,
    SabtType_LabCode nvarchar(50) NOT NULL,
    SabtType_Name nvarchar(max) NULL,
    PRIMARY KEY (SabtType_Code, SabtType_LabCode)
)
GO

CREATE TABLE Instrument (
    Instrument_Code nvarchar(50) NOT NULL,
    Instrument_LabCode nvarchar(50) NOT NULL,
    Instrument_SerialNo nvarchar(max) NULL,
    Instrument_Type nvarchar(50) NULL,
    Instrument_Name nvarchar(max) NULL,
    Instrument_AliasName nvarchar(max) NULL,
    Instrument_Model nvarchar(max) NULL,
    Instrument_Recognition nvarchar(max) NULL,
    Instrument_Company nvarchar(max) NULL,
    Instrument_Country nvarchar(max) NULL,
    Instrument_Price nvarchar(max) NULL,
    Instrument_TreatyCompany nvarchar(max) NULL,
    Instrument_TC_Tel nvarchar(max) NULL,
    Instrument_SuportCompany nvarchar(max) NULL,
    Instrument_SC_Tel nvarchar(max) NULL,
    Instrument_Warranty nvarchar(max) NULL,
    Instrument_WPeriod nvarchar(max) NULL,
    Instrument_Support nvarchar(max) NULL,
    Instrument_SPeriod nvarchar(max) NULL,
    Instrument_Calibration nvarchar(max) NULL,
    Instrument_Voltage nvarchar(max) NULL,
    Instrument_Ampere nvarchar(max) NULL,
    Instrument_Volume nvarchar(max) NULL,
    Instrument_Scale nvarchar(max) NULL,
    Instrument_BranchCount nvarchar(max) NULL,
    Instrument_BranchRadius nvarchar(max) NULL,
    Instrument_InstrumentRelated nvarchar(max) NULL,
    Instrument_Station nvarchar(50) NULL,
    Instrument_DocumentID nvarchar(max) NULL,
    Instrument_BuyDate nvarchar(max) NULL,
    Instrument_EnterDate nvarchar(max) NULL,
    Instrument_Condition nvarchar(max) NULL,
    Instrument_Installer nvarchar(max) NULL,
    Instrument_InstallerTel nvarchar(max) NULL,
    Instrument_InstallDate nvarchar(max) NULL,
    Instrument_WorkedDate nvarchar(max) NULL,
    Instrument_Special nvarchar(max) NULL,
    Instrument_Describtion nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Instrument_Code, Instrument_LabCode)
)
GO

CREATE TABLE IWorker (
    IWorker_Code nvarchar(50) NOT NULL,
    IWorker_LabCode nvarchar(50) NOT NULL,
    IWorker_ICode nvarchar(50) NULL,
    IWorker_PersonelCode nvarchar(50) NULL,
    IWorker_ISMaster nvarchar(50) NULL,
    IWorker_StartDate nvarchar(50) NULL,
    IWorker_EndDate nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (IWorker_Code, IWorker_LabCode)
)
GO

CREATE TABLE IControl (
    IControl_Code nvarchar(50) NOT NULL,
    IControl_LabCode nvarchar(50) NOT NULL,
    IControl_ICode nvarchar(50) NULL,
    IControl_ControlKind nvarchar(50) NULL,
    IControl_Level nvarchar(50) NULL,
    IControl_Interval nvarchar(50) NULL,
    IControl_Executor nvarchar(max) NULL,
    IControl_Active nvarchar(50) NULL,
    IControl_Note nvarchar(max) NULL,
    IControl_Order int NULL,
    PRIMARY KEY (IControl_Code, IControl_LabCode)
)
GO

CREATE TABLE IControlProgram (
    IControlProgram_Code nvarchar(50) NOT NULL,
    IControlProgram_LabCode nvarchar(50) NOT NULL,
    IControlProgram_ICode nvarchar(50) NULL,
    IControlProgram_Name nvarchar(max) NULL,
    IControlProgram_ControlKind nvarchar(50) NULL,
    IControlProgram_Interval nvarchar(50) NULL,
    IControlProgram_Executor nvarchar(max) NULL,
    IControlProgram_Active nvarchar(50) NULL,
    IControlProgram_Note nvarchar(max) NULL,
    IControlProgram_Order int NULL,
    PRIMARY KEY (IControlProgram_Code, IControlProgram_LabCode)
)
GO

CREATE TABLE IControlProgramLevel (
    IControlProgramLevel_ProgramCode nvarchar(50) NULL,
    IControlProgramLevel_LabCode nvarchar(50) NULL,
    IControlProgramLevel_Level nvarchar(50) NULL,
    IControlProgramLevel_Active nvarchar(50) NULL
)
GO

CREATE TABLE ILis (
    ILis_Code nvarchar(50) NOT NULL,
    ILis_LabCode nvarchar(50) NOT NULL,
    ILis_ICode nvarchar(50) NULL,
    ILis_TestCode nvarchar(50) NULL,
    ILis_TestName nvarchar(max) NULL,
    ILis_LisCode nvarchar(50) NULL,
    ILis_Unit nvarchar(50) NULL,
    ILis_Active nvarchar(50) NULL,
    ILis_Note nvarchar(max) NULL,
    PRIMARY KEY (ILis_Code, ILis_LabCode)
)
GO

CREATE TABLE ILisSetting (
    ILisSetting_ICode nvarchar(50) NOT NULL,
    ILisSetting_LabCode nvarchar(50) NOT NULL,
    ILisSetting_Mode nvarchar(50) NULL,
    ILisSetting_DeviceProfile nvarchar(max) NULL,
    ILisSetting_ComPort nvarchar(50) NULL,
    ILisSetting_TcpPort int NULL,
    ILisSetting_JournalFolder nvarchar(max) NULL,
    ILisSetting_JournalFormat nvarchar(50) NULL,
    ILisSetting_PatientRule nvarchar(50) NULL,
    ILisSetting_PatientCode nvarchar(50) NULL,
    ILisSetting_LotSource nvarchar(50) NULL,
    ILisSetting_Active nvarchar(50) NULL,
    ILisSetting_JournalMachine nvarchar(max) NULL,
    PRIMARY KEY (ILisSetting_ICode, ILisSetting_LabCode)
)
GO

CREATE TABLE Repair (
    Repair_Code nvarchar(50) NOT NULL,
    Repair_LabCode nvarchar(50) NOT NULL,
    Repair_ICode nvarchar(50) NULL,
    Repair_CallDate nvarchar(max) NULL,
    Repair_RejectDate nvarchar(max) NULL,
    Repair_SafeName nvarchar(max) NULL,
    Repair_ServiceDate nvarchar(max) NULL,
    Repair_ServiceMan nvarchar(max) NULL,
    Repair_ServiceManTel nvarchar(max) NULL,
    Repair_Describtion nvarchar(max) NULL,
    Repair_ReturnDate nvarchar(max) NULL,
    Repair_UserAgreeType nvarchar(max) NULL,
    Repair_UserAgreePName nvarchar(max) NULL,
    Repair_Ok nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Repair_Code, Repair_LabCode)
)
GO

CREATE TABLE IRepairValue (
    IRepairValue_Id nvarchar(50) NOT NULL,
    IRepairValue_RepairId nvarchar(50) NOT NULL,
    IRepairValue_LabCode nvarchar(50) NOT NULL,
    IRepairValue_Type nvarchar(max) NULL,
    IRepairValue_Des nvarchar(max) NULL,
    PRIMARY KEY (IRepairValue_Id, IRepairValue_LabCode, IRepairValue_RepairId)
)
GO


-- Tests

CREATE TABLE Test (
    Test_Code nvarchar(50) NOT NULL,
    Test_MeliCode nvarchar(50) NULL,
    Test_Group nvarchar(50) NULL,
    Test_ShortName nvarchar(max) NULL,
    Test_FullName nvarchar(max) NULL,
    Test_FullNameFA nvarchar(max) NULL,
    Test_RelatedTest nvarchar(max) NULL,
    Test_SubTest nvarchar(max) NULL,
    Test_SOP nvarchar(max) NULL,
    Test_Emergency nvarchar(max) NULL,
    Test_SampleType nvarchar(max) NULL,
    Test_SampleVolume nvarchar(max) NULL,
    Test_Unit nvarchar(max) NULL,
    Test_AntiCoag nvarchar(max) NULL,
    Test_PTub nvarchar(max) NULL,
    Test_PTemp nvarchar(max) NULL,
    Test_PTime nvarchar(max) NULL,
    Test_Limitation nvarchar(max) NULL,
    Test_ATube nvarchar(max) NULL,
    Test_ATemp nvarchar(max) NULL,
    Test_ATime nvarchar(max) NULL,
    Test_ADO nvarchar(max) NULL,
    Test_Mekanizm nvarchar(max) NULL,
    Test_Instrument nvarchar(max) NULL,
    Test_Reject nvarchar(max) NULL,
    Test_GlanceEN nvarchar(max) NULL,
    Test_GlanceFA nvarchar(max) NULL,
    Test_TheTestSampleEN nvarchar(max) NULL,
    Test_TheTestSampleFA nvarchar(max) NULL,
    Test_RefrenceEN nvarchar(max) NULL,
    Test_RefrenceFA nvarchar(max) NULL,
    Test_RelativeValue nvarchar(max) NULL,
    Test_LastUpdate nvarchar(max) NULL,
    Test_CalUnit nvarchar(max) NULL,
    Test_Dore nvarchar(max) NULL,
    Test_Storage nvarchar(max) NULL,
    Test_Transport nvarchar(max) NULL,
    Test_Qualification nvarchar(max) NULL,
    Test_Technical nvarchar(max) NULL,
    Test_Professional nvarchar(max) NULL,
    Test_LocalCode nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Test_Code)
)
GO

CREATE TABLE TestGroup (
    TestGroup_Code nvarchar(50) NOT NULL,
    TestGroup_Group nvarchar(max) NULL,
    PRIMARY KEY (TestGroup_Code)
)
GO

CREATE TABLE TestUnit (
    TestUnit_Id nvarchar(50) NOT NULL,
    TestUnit_Unit nvarchar(max) NULL,
    PRIMARY KEY (TestUnit_Id)
)
GO

CREATE TABLE TestMetudeName (
    TestMetudeName_Id nvarchar(50) NOT NULL,
    TestMetudeName_Name nvarchar(max) NULL,
    PRIMARY KEY (TestMetudeName_Id)
)
GO

CREATE TABLE TestMetude (
    TestMetude_Id nvarchar(50) NOT NULL,
    TestMetude_TestCode nvarchar(50) NULL,
    TestMetude_Title nvarchar(max) NULL,
    TestMetude_CV nvarchar(max) NULL,
    TestMetude_Bias nvarchar(max) NULL,
    PRIMARY KEY (TestMetude_Id)
)
GO

CREATE TABLE TestMetudeLimit (
    TestMetudeLimit_id nvarchar(50) NOT NULL,
    TestMetudeLimit_MetudeId nvarchar(50) NULL,
    TestMetudeLimit_Lower nvarchar(max) NULL,
    TestMetudeLimit_Upper nvarchar(max) NULL,
    TestMetudeLimit_TextValue nvarchar(max) NULL,
    PRIMARY KEY (TestMetudeLimit_id)
)
GO

CREATE TABLE TestMetudeNormal (
    TestMetudeNormal_Id nvarchar(50) NOT NULL,
    TestMetudeNormal_MetudeId nvarchar(50) NULL,
    TestMetudeNormal_Sex nvarchar(max) NULL,
    TestMetudeNormal_Year nvarchar(max) NULL,
    TestMetudeNormal_YearTo nvarchar(max) NULL,
    TestMetudeNormal_YearUnit nvarchar(max) NULL,
    TestMetudeNormal_LowerNormalReng nvarchar(max) NULL,
    TestMetudeNormal_UpperNormalReng nvarchar(max) NULL,
    TestMetudeNormal_imposibleLowerReng nvarchar(max) NULL,
    TestMetudeNormal_ImposibleUpperRenge nvarchar(max) NULL,
    TestMetudeNormal_des nvarchar(max) NULL,
    TestMetudeNormal_Type nvarchar(50) NULL,
    PRIMARY KEY (TestMetudeNormal_Id)
)
GO

CREATE TABLE TestTarafe (
    TestTarafe_Year nvarchar(50) NOT NULL,
    TestTarafe_StateProfessional nvarchar(max) NULL,
    TestTarafe_StateTechnical nvarchar(max) NULL,
    TestTarafe_CharityProfessional nvarchar(max) NULL,
    TestTarafe_CharityTechnical nvarchar(max) NULL,
    TestTarafe_PrivateProfessional nvarchar(max) NULL,
    TestTarafe_PrivateTechnical nvarchar(max) NULL,
    PRIMARY KEY (TestTarafe_Year)
)
GO

CREATE TABLE TActive (
    TActive_Id int IDENTITY(1,1) NOT NULL,
    TActive_TestCode nvarchar(50) NULL,
    TActive_LocalCode nvarchar(50) NULL,
    TActive_LabCode nvarchar(50) NULL,
    PRIMARY KEY (TActive_Id)
)
GO

CREATE TABLE TGroup (
    TGroup_Code nvarchar(50) NOT NULL,
    TGroup_LabCode nvarchar(50) NOT NULL,
    TGroup_Name nvarchar(max) NULL,
    PRIMARY KEY (TGroup_Code, TGroup_LabCode)
)
GO

CREATE TABLE TGroupTest (
    TGroupTest_Id nvarchar(50) NOT NULL,
    TGroupTest_TGroupCode nvarchar(50) NOT NULL,
    TGroupTest_LabCode nvarchar(50) NOT NULL,
    TGroupTest_TestCode nvarchar(50) NULL,
    TGroupTest_TestMetude nvarchar(50) NULL,
    PRIMARY KEY (TGroupTest_Id, TGroupTest_LabCode, TGroupTest_TGroupCode)
)
GO

CREATE TABLE TSend (
    TSend_TID nvarchar(50) NOT NULL,
    TSend_LabratoryCode nvarchar(50) NOT NULL,
    TSend_ToLabratoryCode nvarchar(50) NOT NULL,
    TSend_LabratoryName nvarchar(max) NULL,
    TSend_Date nvarchar(50) NULL,
    TSend_Percent nvarchar(max) NULL,
    TSend_Tariff nvarchar(max) NULL,
    TSend_TestCode nvarchar(50) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (TSend_TID, TSend_LabratoryCode, TSend_ToLabratoryCode)
)
GO

CREATE TABLE TSendTest (
    TSend_TID nvarchar(50) NULL,
    TSend_LabratoryCode nvarchar(50) NULL,
    TSend_TestCode nvarchar(50) NULL,
    TSend_ToLabratoryCode nvarchar(50) NULL
)
GO

CREATE TABLE TSent (
    TID nvarchar(50) NOT NULL,
    TSent_TestCode nvarchar(50) NULL,
    TSent_LabratoryCode nvarchar(50) NULL,
    TSent_ToLabratoryCode nvarchar(50) NULL,
    TSent_LabratoryName nvarchar(max) NULL,
    TSent_Date nvarchar(50) NULL,
    TSentPesent nvarchar(max) NULL,
    TSent_Tariff nvarchar(max) NULL,
    PRIMARY KEY (TID)
)
GO


-- QC

CREATE TABLE QCCILATest (
    QCTest_Id nvarchar(50) NOT NULL,
    QCTest_TestCode nvarchar(50) NULL,
    QCTest_Standard nvarchar(max) NULL,
    QCTest_Analytetype nvarchar(max) NULL,
    QCTest_Analyte nvarchar(max) NULL,
    QCTest_ShortName nvarchar(max) NULL,
    QCTEST_VITest nvarchar(max) NULL,
    QCTest_TestMetudeBias nvarchar(max) NULL,
    QCTest_TestMetudeCV nvarchar(max) NULL,
    QCTest_CVI nvarchar(max) NULL,
    QCTest_CVg nvarchar(max) NULL,
    QCTest_I nvarchar(max) NULL,
    QCTest_B nvarchar(max) NULL,
    QCTest_TE nvarchar(max) NULL,
    PRIMARY KEY (QCTest_Id)
)
GO

CREATE TABLE QCCILATestInLab (
    QCCILATestInLab_LabCode nvarchar(50) NOT NULL,
    QCCILATestInLab_QCTestId nvarchar(50) NOT NULL,
    QCCILATestInLab_StartDate nvarchar(50) NOT NULL,
    QCCILATestInLab_EndDate nvarchar(50) NULL,
    PRIMARY KEY (QCCILATestInLab_LabCode, QCCILATestInLab_QCTestId, QCCILATestInLab_StartDate)
)
GO

CREATE TABLE SerumControl (
    SerumControl_Serial nvarchar(50) NOT NULL,
    SerumControl_LabCode nvarchar(50) NOT NULL,
    SerumControl_Level nvarchar(50) NULL,
    SerumControl_Name nvarchar(max) NULL,
    SerumControl_Company nvarchar(50) NOT NULL,
    SerumControl_Type nvarchar(max) NULL,
    SerumControl_SD nvarchar(max) NULL,
    SerumControl_Form nvarchar(50) NULL,
    SerumControl_Description nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (SerumControl_Serial, SerumControl_LabCode, SerumControl_Company)
)
GO

CREATE TABLE SerumControlTest (
    SerumControlTest_id int IDENTITY(1,1) NOT NULL,
    SerumControlTest_SCCode nvarchar(50) NULL,
    SerumControlTest_LabCode nvarchar(50) NULL,
    SerumControlTest_TestCode nvarchar(50) NULL,
    SerumControlTest_TestName nvarchar(max) NULL,
    SerumControlTest_Metude nvarchar(50) NULL,
    SerumControlTest_Company nvarchar(50) NULL,
    SerumControlTest_Unit nvarchar(max) NULL,
    SerumControlTest_Target nvarchar(max) NULL,
    SerumControlTest_Min nvarchar(max) NULL,
    SerumControlTest_Max nvarchar(max) NULL,
    SerumControlTest_2SD nvarchar(max) NULL,
    SerumControlTest_CV nvarchar(max) NULL,
    SerumControlTest_Bias nvarchar(max) NULL,
    SerumControlTest_Active bit NULL,
    SerumControlTest_Order int NULL,
    PRIMARY KEY (SerumControlTest_id)
)
GO

CREATE TABLE SerumControlInLab (
    SerumControlInLab_Serial nvarchar(50) NOT NULL,
    SerumControlInLab_LabCode nvarchar(50) NOT NULL,
    SerumControlInLab_Company nvarchar(50) NOT NULL,
    SerumControlInLab_StartDate nvarchar(50) NULL,
    SerumControlInLab_EndDate nvarchar(50) NULL,
    SerumControlInLab_Defualt nvarchar(50) NULL,
    SerumControlInLab_Form nvarchar(50) NULL,
    SerumControlInLab_State nvarchar(50) NULL,
    SerumControlInLab_Description nvarchar(max) NULL,
    SerumControlInLab_AddedByUserId nvarchar(50) NULL,
    SerumControlInLab_AddedByName nvarchar(max) NULL,
    SerumControlInLab_AddedAt datetime NULL,
    PRIMARY KEY (SerumControlInLab_Serial, SerumControlInLab_LabCode, SerumControlInLab_Company)
)
GO

CREATE TABLE SerumControlInLabTest (
    SerumControlInLabTest_SCCode nvarchar(50) NULL,
    SerumControlInLabTest_Company nvarchar(50) NULL,
    SerumControlInLabTest_LabCode nvarchar(50) NULL,
    SerumControlInLabTest_TestCode nvarchar(50) NULL,
    SerumControlInLabTest_TestName nvarchar(max) NULL,
    SerumControlInLabTest_Metude nvarchar(50) NULL,
    SerumControlInLabTest_Order int NULL,
    SerumControlInLabTest_Source nvarchar(50) NULL,
    SerumControlInLabTest_Unit nvarchar(max) NULL,
    SerumControlInLabTest_Target nvarchar(max) NULL,
    SerumControlInLabTest_Min nvarchar(max) NULL,
    SerumControlInLabTest_Max nvarchar(max) NULL,
    SerumControlInLabTest_2SD nvarchar(max) NULL,
    SerumControlInLabTest_CV nvarchar(max) NULL,
    SerumControlInLabTest_Bias nvarchar(max) NULL,
    SerumControlInLabTest_Active bit NULL
)
GO

CREATE TABLE SerumControlDefualt (
    SerumControlDefualt_Id int IDENTITY(1,1) NOT NULL,
    SerumControlDefualt_SCCode nvarchar(50) NULL,
    SerumControlDefualt_LabCode nvarchar(50) NULL,
    SerumControlDefualt_Company nvarchar(50) NULL,
    SerumControlDefualt_Level nvarchar(50) NULL,
    SerumControlDefualt_InsCode nvarchar(50) NULL,
    SerumControlDefualt_Form nvarchar(50) NULL,
    SerumControlDefualt_Defualt nvarchar(50) NULL,
    SerumControlDefualt_ProgramCode nvarchar(50) NULL,
    PRIMARY KEY (SerumControlDefualt_Id)
)
GO

CREATE TABLE SerumFixData (
    SerumFixData_Id nvarchar(50) NOT NULL,
    SerumFixData_LabCode nvarchar(50) NOT NULL,
    SerumFixData_SerumId nvarchar(50) NULL,
    SerumFixData_inscode nvarchar(50) NULL,
    SerumFixData_TestCode nvarchar(50) NULL,
    SerumFixData_FormList nvarchar(max) NULL,
    SerumFixData_StartDate nvarchar(50) NULL,
    SerumFixData_QcForm nvarchar(50) NULL,
    PRIMARY KEY (SerumFixData_Id, SerumFixData_LabCode)
)
GO

CREATE TABLE SerumFixDataLog (
    SerumFixDataLog_Id nvarchar(50) NULL,
    SerumFixDataLog_LabCode nvarchar(50) NULL,
    SerumFixDataLog_FixId nvarchar(50) NULL,
    SerumFixDataLog_User nvarchar(50) NULL,
    SerumFixDataLog_Test nvarchar(50) NULL,
    SerumFixDataLog_Date nvarchar(50) NULL,
    SerumFixDataLog_LogText nvarchar(max) NULL
)
GO

CREATE TABLE QCBiochemistry (
    QCBio_Id nvarchar(50) NOT NULL,
    QCBio_LabCode nvarchar(50) NOT NULL,
    QCBio_InsSerial nvarchar(50) NULL,
    QCBio_Date nvarchar(50) NULL,
    QCBio_Serum nvarchar(50) NULL,
    QCBio_SerumCompany nvarchar(50) NULL,
    QCBio_Run nvarchar(50) NULL,
    QCBio_KitCode nvarchar(50) NULL,
    QCBio_Form nvarchar(50) NULL,
    UpdateDescribtion nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (QCBio_Id, QCBio_LabCode)
)
GO

CREATE TABLE QCBioTest (
    QCBioTest_Id nvarchar(50) NULL,
    QCBio_LabCode nvarchar(50) NULL,
    QCBioTest_QCID nvarchar(50) NULL,
    QCBio_Test nvarchar(50) NULL,
    QCBio_TestMetude nvarchar(50) NULL,
    QCBio_Value nvarchar(50) NULL,
    QCBio_Changed nvarchar(50) NULL
)
GO

CREATE TABLE QCBioTestLog (
    QCBioLog_Id nvarchar(50) NULL,
    QCBioLog_LabCode nvarchar(50) NULL,
    QCBioLog_QCID nvarchar(50) NULL,
    QCBioLog_Test nvarchar(50) NULL,
    QCBioLog_TestMetude nvarchar(50) NULL,
    QCBioLog_LogText nvarchar(max) NULL,
    QCBioLog_User nvarchar(50) NULL,
    QCBioLog_Date nvarchar(50) NULL
)
GO

CREATE TABLE QCBilirubinometer (
    QCBilirubinometer_Id nvarchar(50) NOT NULL,
    QCBilirubinometer_LabCode nvarchar(50) NOT NULL,
    QCBilirubinometer_Date nvarchar(50) NULL,
    QCBilirubinometer_InsCode nvarchar(50) NULL,
    PRIMARY KEY (QCBilirubinometer_Id, QCBilirubinometer_LabCode)
)
GO

CREATE TABLE QCBilirubinometerValue (
    QCBilirubinometerValue_Id nvarchar(50) NOT NULL,
    QCBilirubinometerValue_QCBId nvarchar(50) NOT NULL,
    QCBilirubinometerValue_LabCode nvarchar(50) NOT NULL,
    QCBilirubinometerValue_ReadAuto nvarchar(50) NULL,
    QCBilirubinometerValue_ReadBili nvarchar(50) NULL,
    QCBilirubinometerValue_Bias nvarchar(50) NULL,
    QCBilirubinometerValue_Status nvarchar(max) NULL,
    PRIMARY KEY (QCBilirubinometerValue_Id, QCBilirubinometerValue_LabCode, QCBilirubinometerValue_QCBId)
)
GO

CREATE TABLE QCBilirubinometerSetting (
    QCBilirubinometerSetting_LabCode nvarchar(50) NOT NULL,
    QCBilirubinometerSetting_Bias nvarchar(50) NULL,
    PRIMARY KEY (QCBilirubinometerSetting_LabCode)
)
GO

CREATE TABLE QCCentrifiug (
    QCCentrifiug_Id nvarchar(50) NOT NULL,
    QCCentrifiug_LabCode nvarchar(50) NOT NULL,
    QCCentrifiug_Date nvarchar(50) NULL,
    QCCentrifiug_InsCode nvarchar(50) NULL,
    QCCentrifiug_Form nvarchar(50) NULL,
    PRIMARY KEY (QCCentrifiug_Id, QCCentrifiug_LabCode)
)
GO

CREATE TABLE QCCentrifiugValue (
    QCCentrifiugValue_Id nvarchar(50) NOT NULL,
    QCCentrifiugValue_QCBId nvarchar(50) NOT NULL,
    QCCentrifiugValue_LabCode nvarchar(50) NOT NULL,
    QCCentrifiugValue_Type nvarchar(max) NULL,
    QCCentrifiugValue_Value1 nvarchar(50) NULL,
    QCCentrifiugValue_Value2 nvarchar(50) NULL,
    QCCentrifiugValue_Bias nvarchar(50) NULL,
    QCCentrifiugValue_Status nvarchar(max) NULL,
    PRIMARY KEY (QCCentrifiugValue_Id, QCCentrifiugValue_LabCode, QCCentrifiugValue_QCBId)
)
GO

CREATE TABLE QCCentrifiugSetting (
    QCCentrifiugSetting_LabCode nvarchar(50) NOT NULL,
    QCCentrifiugSetting_DorBias nvarchar(50) NULL,
    QCCentrifiugSetting_TimeBias nvarchar(50) NULL,
    QCCentrifiugSetting_TempBias nvarchar(50) NULL,
    PRIMARY KEY (QCCentrifiugSetting_LabCode)
)
GO

CREATE TABLE QCESRReader (
    QCESRReader_Id nvarchar(50) NOT NULL,
    QCESRReader_LabCode nvarchar(50) NOT NULL,
    QCESRReader_Date nvarchar(50) NULL,
    QCESRReader_InsCode nvarchar(50) NULL,
    PRIMARY KEY (QCESRReader_Id, QCESRReader_LabCode)
)
GO

CREATE TABLE QCESRReaderValue (
    QCESRReaderValue_Id nvarchar(50) NOT NULL,
    QCESRReaderValue_QCBId nvarchar(50) NOT NULL,
    QCESRReaderValue_LabCode nvarchar(50) NOT NULL,
    QCESRReaderValue_ReadAuto nvarchar(50) NULL,
    QCESRReaderValue_ReadManual nvarchar(50) NULL,
    QCESRReaderValue_Bias nvarchar(50) NULL,
    QCESRReaderValue_Status nvarchar(max) NULL,
    PRIMARY KEY (QCESRReaderValue_Id, QCESRReaderValue_LabCode, QCESRReaderValue_QCBId)
)
GO

CREATE TABLE QCESRReaderSetting (
    QCESRReaderSetting_LabCode nvarchar(50) NOT NULL,
    QCESRReaderSetting_Bias nvarchar(50) NULL,
    PRIMARY KEY (QCESRReaderSetting_LabCode)
)
GO

CREATE TABLE QCSampler (
    QCSampler_Id nvarchar(50) NOT NULL,
    QCSampler_LabCode nvarchar(50) NOT NULL,
    QCSampler_Date nvarchar(50) NULL,
    QCSampler_InsCode nvarchar(50) NULL,
    QCSampler_Form nvarchar(50) NULL,
    QCSampler_Scale nvarchar(50) NULL,
    QCSampler_CV nvarchar(50) NULL,
    QCSampler_CVStatus nvarchar(max) NULL,
    QCSampler_Bias nvarchar(50) NULL,
    QCSampler_BiasStatus nvarchar(max) NULL,
    PRIMARY KEY (QCSampler_Id, QCSampler_LabCode)
)
GO

CREATE TABLE QCSamplerValue (
    QCSamplerValue_Id nvarchar(50) NOT NULL,
    QCSamplerValue_QCBId nvarchar(50) NOT NULL,
    QCSamplerValue_LabCode nvarchar(50) NOT NULL,
    QCSamplerValue_Value1 nvarchar(50) NULL,
    QCSamplerValue_Value2 nvarchar(50) NULL,
    QCSamplerValue_CV nvarchar(50) NULL,
    QCSamplerValue_CVStatus nvarchar(max) NULL,
    QCSamplerValue_Bias nvarchar(50) NULL,
    QCSamplerValue_BiasStatus nvarchar(max) NULL,
    PRIMARY KEY (QCSamplerValue_Id, QCSamplerValue_LabCode, QCSamplerValue_QCBId)
)
GO

CREATE TABLE QCSamplerSetting (
    QCSamplerSetting_LabCode nvarchar(50) NOT NULL,
    QCSamplerSetting_CV nvarchar(50) NULL,
    QCSamplerSetting_Bias nvarchar(50) NULL,
    PRIMARY KEY (QCSamplerSetting_LabCode)
)
GO

CREATE TABLE QCDistilledWater (
    QCDistilledWater_Id nvarchar(50) NOT NULL,
    QCDistilledWater_LabCode nvarchar(50) NOT NULL,
    QCDistilledWater_InsCode nvarchar(50) NULL,
    QCDistilledWater_Date nvarchar(50) NULL,
    QCDistilledWater_TDS nvarchar(50) NULL,
    QCDistilledWater_TdsUnit nvarchar(50) NULL,
    QCDistilledWater_Conductivity nvarchar(50) NULL,
    QCDistilledWater_ConductivityUnit nvarchar(50) NULL,
    QCDistilledWater_SilverNitrate nvarchar(50) NULL,
    PRIMARY KEY (QCDistilledWater_Id, QCDistilledWater_LabCode)
)
GO

CREATE TABLE QCSSAQual (
    QCSSAQual_Id nvarchar(50) NOT NULL,
    QCSSAQual_LabCode nvarchar(50) NOT NULL,
    QCSSAQual_Date nvarchar(50) NULL,
    QCSSAQual_SSA nvarchar(max) NULL,
    QCSSAQual_FormType nvarchar(50) NULL,
    PRIMARY KEY (QCSSAQual_Id, QCSSAQual_LabCode)
)
GO

CREATE TABLE Percision (
    Percision_Code nvarchar(50) NOT NULL,
    Percision_LabCode nvarchar(50) NOT NULL,
    Percision_Date nvarchar(50) NULL,
    Percision_User nvarchar(50) NULL,
    Percision_Status nvarchar(max) NULL,
    Percision_Test nvarchar(max) NULL,
    Percision_Error nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (Percision_Code, Percision_LabCode)
)
GO

CREATE TABLE PercisionValue (
    PercisionValue_id nvarchar(50) NULL,
    PercisionValue_PercisionCode nvarchar(50) NULL,
    PercisionValue_LabCode nvarchar(50) NULL,
    PercisionValue_Value nvarchar(50) NULL
)
GO

CREATE TABLE PercisionSetting (
    PercisionSetting_LabCode nvarchar(50) NOT NULL,
    PercisionSetting_RowCount nvarchar(50) NULL,
    PercisionSetting_Test nvarchar(max) NULL,
    PRIMARY KEY (PercisionSetting_LabCode)
)
GO

CREATE TABLE tbrittin (
    TBrittin_Code nvarchar(50) NOT NULL,
    TBrittin_LabCode nvarchar(50) NOT NULL,
    TBrittin_insCode nvarchar(50) NULL,
    TBrittin_Date nvarchar(50) NULL,
    TBrittin_Value nvarchar(50) NULL,
    TBrittin_Status nvarchar(max) NULL,
    DeleteDescribtion nvarchar(max) NULL,
    PRIMARY KEY (TBrittin_Code, TBrittin_LabCode)
)
GO

CREATE TABLE tbrittinValue (
    TBrittinValue_LabCode nvarchar(50) NULL,
    TBrittinValue_TBCode nvarchar(50) NULL,
    TBrittinValue_Pcode nvarchar(50) NULL,
    TBrittinValue_Test nvarchar(50) NULL,
    TBrittinValue_Value1 nvarchar(50) NULL,
    TBrittinValue_Value2 nvarchar(50) NULL,
    TBrittinValue_Order int NULL
)
GO

CREATE TABLE tbrittinSetting (
    TBRittinSetting_LabCode nvarchar(50) NOT NULL,
    TBRittinSetting_RowCount nvarchar(50) NULL,
    TBRittinSetting_Test nvarchar(max) NULL,
    TBRittinSetting_MinValue nvarchar(50) NULL,
    TBRittinSetting_InputOrder nvarchar(50) NULL,
    PRIMARY KEY (TBRittinSetting_LabCode)
)
GO

CREATE TABLE TBRStatus (
    TBRStatus_LabCode nvarchar(50) NULL,
    TBRStatus_TBRCode nvarchar(50) NULL,
    TBRStatus_Test nvarchar(50) NULL,
    TBRStatus_Value nvarchar(50) NULL,
    TBRStatus_Status nvarchar(50) NULL,
    TBRStatus_Reason nvarchar(max) NULL,
    TBRStatus_Result nvarchar(max) NULL
)
GO


-- Reminders

CREATE TABLE Reminder (
    Reminder_Id nvarchar(50) NOT NULL,
    Reminder_user nvarchar(50) NULL,
    Reminder_Type nvarchar(50) NULL,
    Reminder_StartDate nvarchar(50) NULL,
    Reminder_EndDate nvarchar(50) NULL,
    Reminder_Time nvarchar(50) NULL,
    Reminder_Text nvarchar(max) NULL,
    PRIMARY KEY (Reminder_Id)
)
GO

CREATE TABLE Appointments (
    UniqueId int IDENTITY(1,1) NOT NULL,
    ReminderInfo nvarchar(max) NULL,
    CustomField1 nvarchar(max) NULL,
    CustomField2 nvarchar(max) NULL,
    PRIMARY KEY (UniqueId)
)
GO


-- Hub tables named by the sync

CREATE TABLE MomayesiAzmoon (
    Azmoon_Code nvarchar(50) NOT NULL,
    Azmoon_LabCode nvarchar(50) NOT NULL,
    PRIMARY KEY (Azmoon_Code, Azmoon_LabCode)
)
GO

CREATE TABLE MomayesiResult (
    AzmoonResult_AzmoonId nvarchar(50) NULL,
    AzmoonResult_LabCode nvarchar(50) NULL
)
GO
