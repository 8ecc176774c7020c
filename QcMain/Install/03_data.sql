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

-- The test catalog that the TEa / CILA test definition picks from (QcTestPickerForm, QcTestCatalogForm: VTest):
-- the common analytes of the clinical chemistry and hematology controls.
INSERT INTO TestGroup (TestGroup_Code, TestGroup_Group) VALUES (N'1', N'بیوشیمی'), (N'2', N'هماتولوژی')
GO

INSERT INTO Test (Test_Code, Test_Group, Test_ShortName, Test_FullName, Test_FullNameFA, Test_SampleType) VALUES
(N'1001', N'1', N'GLU', N'Glucose', N'گلوکز', N'Serum'),
(N'1002', N'1', N'UREA', N'Urea', N'اوره', N'Serum'),
(N'1003', N'1', N'CREA', N'Creatinine', N'کراتینین', N'Serum'),
(N'1004', N'1', N'UA', N'Uric Acid', N'اسید اوریک', N'Serum'),
(N'1005', N'1', N'CHOL', N'Cholesterol', N'کلسترول', N'Serum'),
(N'1006', N'1', N'TG', N'Triglycerides', N'تری‌گلیسرید', N'Serum'),
(N'1007', N'1', N'HDL', N'HDL Cholesterol', N'کلسترول HDL', N'Serum'),
(N'1008', N'1', N'LDL', N'LDL Cholesterol', N'کلسترول LDL', N'Serum'),
(N'1009', N'1', N'TP', N'Total Protein', N'پروتئین تام', N'Serum'),
(N'1010', N'1', N'ALB', N'Albumin', N'آلبومین', N'Serum'),
(N'1011', N'1', N'TBIL', N'Total Bilirubin', N'بیلی‌روبین تام', N'Serum'),
(N'1012', N'1', N'DBIL', N'Direct Bilirubin', N'بیلی‌روبین مستقیم', N'Serum'),
(N'1013', N'1', N'AST', N'Aspartate Aminotransferase', N'آسپارتات آمینوترانسفراز', N'Serum'),
(N'1014', N'1', N'ALT', N'Alanine Aminotransferase', N'آلانین آمینوترانسفراز', N'Serum'),
(N'1015', N'1', N'ALP', N'Alkaline Phosphatase', N'آلکالن فسفاتاز', N'Serum'),
(N'1016', N'1', N'GGT', N'Gamma-Glutamyl Transferase', N'گاما گلوتامیل ترانسفراز', N'Serum'),
(N'1017', N'1', N'LDH', N'Lactate Dehydrogenase', N'لاکتات دهیدروژناز', N'Serum'),
(N'1018', N'1', N'CK', N'Creatine Kinase', N'کراتین کیناز', N'Serum'),
(N'1019', N'1', N'AMY', N'Amylase', N'آمیلاز', N'Serum'),
(N'1020', N'1', N'CA', N'Calcium', N'کلسیم', N'Serum'),
(N'1021', N'1', N'P', N'Phosphorus', N'فسفر', N'Serum'),
(N'1022', N'1', N'MG', N'Magnesium', N'منیزیم', N'Serum'),
(N'1023', N'1', N'NA', N'Sodium', N'سدیم', N'Serum'),
(N'1024', N'1', N'K', N'Potassium', N'پتاسیم', N'Serum'),
(N'1025', N'1', N'CL', N'Chloride', N'کلر', N'Serum'),
(N'1026', N'1', N'FE', N'Iron', N'آهن', N'Serum'),
(N'2001', N'2', N'WBC', N'White Blood Cells', N'گلبول سفید', N'Whole Blood'),
(N'2002', N'2', N'RBC', N'Red Blood Cells', N'گلبول قرمز', N'Whole Blood'),
(N'2003', N'2', N'HGB', N'Hemoglobin', N'هموگلوبین', N'Whole Blood'),
(N'2004', N'2', N'HCT', N'Hematocrit', N'هماتوکریت', N'Whole Blood'),
(N'2005', N'2', N'MCV', N'Mean Corpuscular Volume', N'میانگین حجم گلبولی', N'Whole Blood'),
(N'2006', N'2', N'MCH', N'Mean Corpuscular Hemoglobin', N'میانگین هموگلوبین گلبولی', N'Whole Blood'),
(N'2007', N'2', N'MCHC', N'Mean Corpuscular Hemoglobin Concentration', N'میانگین غلظت هموگلوبین گلبولی', N'Whole Blood'),
(N'2008', N'2', N'PLT', N'Platelets', N'پلاکت', N'Whole Blood'),
(N'2009', N'2', N'RDW', N'Red Cell Distribution Width', N'پهنای توزیع گلبول قرمز', N'Whole Blood'),
(N'2010', N'2', N'MPV', N'Mean Platelet Volume', N'میانگین حجم پلاکت', N'Whole Blood')
GO
