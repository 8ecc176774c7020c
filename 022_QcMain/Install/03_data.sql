-- Rows that the program reads before any user acts.

-- The schema version of these scripts (Facad.getDbVer, dbver.dmc; newer *.sql updates run from it).
INSERT INTO LabInfo (LabInfo_Dbver, LabOtherInfo, AutoBackUpDrive) VALUES (N'2.0.1.2', N'', N'')
GO

-- The security code that login looks for (LoginQCFigma: FindPermission(codes, "QC")).
INSERT INTO Permissions (LabCode, PermissionName, Description) VALUES (N'1000', N'QC', N'کنترل کیفی')
GO

-- The system manager role that sign-up gives an organization manager (RoleGetKhasListByName("مدیر سیستم")),
-- kept under the laboratory 1000 until BLRole.Update(LabCode) moves it to the registered laboratory.
INSERT INTO Role (Role_id, Role_Name, Role_LabCode, Role_SecurityCode) VALUES (N'10001', N'مدیر سیستم', N'1000', N'0')
GO

INSERT INTO RolePermissions (RoleID, PermissionID, PermissionLabCode)
SELECT N'10001', CAST(PermissionID AS nvarchar(50)), N'1000' FROM Permissions WHERE PermissionName = N'QC'
GO
