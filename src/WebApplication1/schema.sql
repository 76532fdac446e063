-- The site's tables. The code reads rows by position and some INSERTs give no column list,
-- so the column order matters. Levels in Users: 0 no access, 1 own items, 2 admin of that area.
CREATE TABLE Users (UName VARCHAR(100) PRIMARY KEY, PW TEXT, Token TEXT, Expires DATETIME,
  Custom INT NOT NULL DEFAULT 0, Events INT NOT NULL DEFAULT 0, News INT NOT NULL DEFAULT 0,
  NewsCat INT NOT NULL DEFAULT 0, PageCat INT NOT NULL DEFAULT 0, EUsers INT NOT NULL DEFAULT 0,
  Upload INT NOT NULL DEFAULT 0, HomeOpt INT NOT NULL DEFAULT 0, API INT NOT NULL DEFAULT 0,
  Survey INT NOT NULL DEFAULT 0);
CREATE TABLE IPLog (IPAddr VARCHAR(64), Clock DATETIME);
CREATE TABLE Pages (PageName VARCHAR(255), Category VARCHAR(255), PT MEDIUMTEXT, Author VARCHAR(100));
CREATE TABLE PCat (ID INT AUTO_INCREMENT PRIMARY KEY, NName VARCHAR(255));
CREATE TABLE NCat (ID INT AUTO_INCREMENT PRIMARY KEY, NName VARCHAR(255));
CREATE TABLE News (ID INT AUTO_INCREMENT PRIMARY KEY, NName VARCHAR(255), NText MEDIUMTEXT, NDate DATE,
  NCat VARCHAR(255), Author VARCHAR(100));
CREATE TABLE Home (MainImage TEXT, Title VARCHAR(255), MainImage2 TEXT, MainImage3 TEXT);
CREATE TABLE Event (ID INT AUTO_INCREMENT PRIMARY KEY, EDate DATE, ETime TIME, EDesc VARCHAR(255),
  EText MEDIUMTEXT, Author VARCHAR(100));
CREATE TABLE RecEvent (ID INT AUTO_INCREMENT PRIMARY KEY, SDate DATE, EDate DATE, EDesc VARCHAR(255),
  EText MEDIUMTEXT, EDay INT, EFreq INT, EWeek INT, ETime TIME, Author VARCHAR(100));
CREATE TABLE API (MailChimp TEXT, Server VARCHAR(255), FromEmail VARCHAR(255), ToEmail VARCHAR(255),
  EmailPW TEXT, BoardEmails TEXT);
CREATE TABLE Survey (ID INT AUTO_INCREMENT PRIMARY KEY, SName VARCHAR(255), Questions TEXT, Answers TEXT,
  Expires DATE, Private INT, Author VARCHAR(100));
CREATE TABLE SurveyResponse (SurveyID INT, Email VARCHAR(255), Token TEXT, Answer TEXT);
CREATE TABLE Traffic (Clock DATETIME(6), IPAddr VARCHAR(64), Path TEXT, Agent TEXT);

INSERT INTO Home VALUES ('', 'Home', '', '');
-- MailChimp and EmailPW hold 'none', encrypted under the placeholder keys ks3/iv3.
INSERT INTO API VALUES ('101, 105, 97, 57, 168, 190, 107, 176, 178, 203, 107, 140, 180, 21, 151, 176, ',
  'localhost', 'site@localhost', 'site@localhost',
  '101, 105, 97, 57, 168, 190, 107, 176, 178, 203, 107, 140, 180, 21, 151, 176, ', '');
-- admin / admin (PW encrypted under the placeholder keys ks/iv): change it after the first logon.
INSERT INTO Users (UName, PW, Custom, Events, News, NewsCat, PageCat, EUsers, Upload, HomeOpt, API, Survey)
  VALUES ('admin', '39, 232, 246, 210, 118, 116, 251, 51, 5, 210, 134, 240, 180, 207, 13, 77, ', 2, 2, 2, 2, 2, 2, 2, 2, 2, 2);
