-- planning schema: factories, product lines, products, their properties, lists, formats, time ids, value series and
-- values (the planning data tables), tabs and tab layouts. Rights: per factory or product line (40-users.sql).

CREATE TABLE planning.Factory (
    FactoryID NVARCHAR(255) NOT NULL PRIMARY KEY,
    NameShort NVARCHAR(255),
    NameLong NVARCHAR(MAX),
    CommentUser NVARCHAR(MAX),
    CommentDev NVARCHAR(MAX),
    ResponsiblePerson NVARCHAR(255),
    ImageName NVARCHAR(255)
);

CREATE TABLE planning.ProductLine (
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    NameShort NVARCHAR(255),
    NameLong NVARCHAR(MAX),
    CommentUser NVARCHAR(MAX),
    CommentDev NVARCHAR(MAX),
    ResponsiblePerson NVARCHAR(255),
    ImageName NVARCHAR(255),
    TimeType NVARCHAR(10),
    DefaultTemplate NVARCHAR(255),
    LayoutJSON NVARCHAR(MAX),
    GlobalAttributeSource1 NVARCHAR(255),
    GlobalAttributeAlias1 NVARCHAR(255),
    GlobalAttributeSource2 NVARCHAR(255),
    GlobalAttributeAlias2 NVARCHAR(255),
    GlobalAttributeSource3 NVARCHAR(255),
    GlobalAttributeAlias3 NVARCHAR(255),
    GlobalAttributeSource4 NVARCHAR(255),
    GlobalAttributeAlias4 NVARCHAR(255),
    GlobalAttributeSource5 NVARCHAR(255),
    GlobalAttributeAlias5 NVARCHAR(255),
    GlobalAttributeSource6 NVARCHAR(255),
    GlobalAttributeAlias6 NVARCHAR(255),
    GlobalAttributeSource7 NVARCHAR(255),
    GlobalAttributeAlias7 NVARCHAR(255),
    GlobalAttributeSource8 NVARCHAR(255),
    GlobalAttributeAlias8 NVARCHAR(255),
    GlobalAttributeSource9 NVARCHAR(255),
    GlobalAttributeAlias9 NVARCHAR(255),
    GlobalAttributeSource10 NVARCHAR(255),
    GlobalAttributeAlias10 NVARCHAR(255),
    GlobalAttributeSource11 NVARCHAR(255),
    GlobalAttributeAlias11 NVARCHAR(255),
    GlobalAttributeSource12 NVARCHAR(255),
    GlobalAttributeAlias12 NVARCHAR(255),
    GlobalAttributeSource13 NVARCHAR(255),
    GlobalAttributeAlias13 NVARCHAR(255),
    GlobalAttributeSource14 NVARCHAR(255),
    GlobalAttributeAlias14 NVARCHAR(255),
    GlobalAttributeSource15 NVARCHAR(255),
    GlobalAttributeAlias15 NVARCHAR(255),
    GlobalAttributeSource16 NVARCHAR(255),
    GlobalAttributeAlias16 NVARCHAR(255),
    GlobalAttributeSource17 NVARCHAR(255),
    GlobalAttributeAlias17 NVARCHAR(255),
    GlobalAttributeSource18 NVARCHAR(255),
    GlobalAttributeAlias18 NVARCHAR(255),
    GlobalAttributeSource19 NVARCHAR(255),
    GlobalAttributeAlias19 NVARCHAR(255),
    GlobalAttributeSource20 NVARCHAR(255),
    GlobalAttributeAlias20 NVARCHAR(255),
    GlobalAttributeSource21 NVARCHAR(255),
    GlobalAttributeAlias21 NVARCHAR(255),
    GlobalAttributeSource22 NVARCHAR(255),
    GlobalAttributeAlias22 NVARCHAR(255),
    GlobalAttributeSource23 NVARCHAR(255),
    GlobalAttributeAlias23 NVARCHAR(255),
    GlobalAttributeSource24 NVARCHAR(255),
    GlobalAttributeAlias24 NVARCHAR(255),
    GlobalAttributeSource25 NVARCHAR(255),
    GlobalAttributeAlias25 NVARCHAR(255),
    PRIMARY KEY (FactoryID, ProductLineID)
);

CREATE TABLE planning.Product (
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    ProductID NVARCHAR(255) NOT NULL,
    TimeType NVARCHAR(10),
    NameShort NVARCHAR(255),
    NameLong NVARCHAR(MAX),
    CommentUser NVARCHAR(MAX),
    CommentDev NVARCHAR(MAX),
    ResponsiblePerson NVARCHAR(255),
    ImageName NVARCHAR(255),
    Status NVARCHAR(255),
    Template NVARCHAR(255),
    TemplateVersion NVARCHAR(255),
    GlobalAttribute1 NVARCHAR(255),
    GlobalAttribute2 NVARCHAR(255),
    GlobalAttribute3 NVARCHAR(255),
    GlobalAttribute4 NVARCHAR(255),
    GlobalAttribute5 NVARCHAR(255),
    GlobalAttribute6 NVARCHAR(255),
    GlobalAttribute7 NVARCHAR(255),
    GlobalAttribute8 NVARCHAR(255),
    GlobalAttribute9 NVARCHAR(255),
    GlobalAttribute10 NVARCHAR(255),
    GlobalAttribute11 NVARCHAR(255),
    GlobalAttribute12 NVARCHAR(255),
    GlobalAttribute13 NVARCHAR(255),
    GlobalAttribute14 NVARCHAR(255),
    GlobalAttribute15 NVARCHAR(255),
    GlobalAttribute16 NVARCHAR(255),
    GlobalAttribute17 NVARCHAR(255),
    GlobalAttribute18 NVARCHAR(255),
    GlobalAttribute19 NVARCHAR(255),
    GlobalAttribute20 NVARCHAR(255),
    GlobalAttribute21 NVARCHAR(255),
    GlobalAttribute22 NVARCHAR(255),
    GlobalAttribute23 NVARCHAR(255),
    GlobalAttribute24 NVARCHAR(255),
    GlobalAttribute25 NVARCHAR(255),
    ReadCommentMandatory INT NOT NULL DEFAULT 0,
    WriteCommentMandatory INT NOT NULL DEFAULT 0,
    PRIMARY KEY (FactoryID, ProductLineID, ProductID)
);

-- properties of the cluster (all three ids empty), a factory, a product line or a product
CREATE TABLE planning.Property (
    FactoryID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductLineID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductID NVARCHAR(255) NOT NULL DEFAULT '',
    PropertyID NVARCHAR(255) NOT NULL,
    PropertyName NVARCHAR(255),
    CommentUser NVARCHAR(MAX),
    CommentDev NVARCHAR(MAX),
    Unit NVARCHAR(50),
    ValueText NVARCHAR(MAX),
    FormatID NVARCHAR(255),
    ValueInt BIGINT,
    Scale INT NOT NULL DEFAULT 0,
    IsROSystemProperty INT NOT NULL DEFAULT 0,
    PRIMARY KEY (FactoryID, ProductLineID, ProductID, PropertyID)
);

CREATE TABLE planning.List (
    ListID NVARCHAR(255) NOT NULL PRIMARY KEY,
    Description NVARCHAR(MAX),
    Datentyp NVARCHAR(50)
);

CREATE TABLE planning.ListValue (
    ListValueKey INT IDENTITY(1,1),
    ListID NVARCHAR(255) NOT NULL,
    ValueText NVARCHAR(MAX),
    FormatID NVARCHAR(255),
    ValueInt BIGINT
);

CREATE TABLE planning.Format (
    FormatID NVARCHAR(255) NOT NULL PRIMARY KEY,
    FontColor NVARCHAR(50),
    BackgroundColor NVARCHAR(50),
    ValueFormat NVARCHAR(255),
    AlignmentHorizontal NVARCHAR(50),
    AlignmentVertical NVARCHAR(50),
    Bold INT NOT NULL DEFAULT 0,
    Italic INT NOT NULL DEFAULT 0,
    TextUnderlined INT NOT NULL DEFAULT 0,
    BorderToNext INT NOT NULL DEFAULT 0,
    BorderToPrevious INT NOT NULL DEFAULT 0
);

CREATE TABLE planning.Tab (
    FactoryID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductLineID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductID NVARCHAR(255) NOT NULL DEFAULT '',
    TabID NVARCHAR(255) NOT NULL,
    OrderIndex INT NOT NULL DEFAULT 0,
    TabName NVARCHAR(255),
    TabHint NVARCHAR(MAX),
    TabText NVARCHAR(MAX),
    SQLCommand NVARCHAR(MAX),
    PresentationCODE NVARCHAR(50),
    Datasource NVARCHAR(255),
    ParameterJSON NVARCHAR(MAX),
    IsVisibleBOOL INT NOT NULL DEFAULT 1,
    PRIMARY KEY (FactoryID, ProductLineID, ProductID, TabID)
);

-- layouts of a tab; LayoutOwner '' = a public layout
CREATE TABLE planning.TabLayout (
    FactoryID NVARCHAR(255) NOT NULL DEFAULT '',
    ProductLineID NVARCHAR(255) NOT NULL DEFAULT '',
    TabID NVARCHAR(255) NOT NULL,
    LayoutID NVARCHAR(50) NOT NULL,
    LayoutName NVARCHAR(255),
    LayoutJSON NVARCHAR(MAX),
    LayoutOwner NVARCHAR(256) NOT NULL DEFAULT '',
    OrderIndex INT NOT NULL DEFAULT 0,
    PRIMARY KEY (FactoryID, ProductLineID, TabID, LayoutID)
);

-- the planning data table (PDT) of a product: time ids (columns), value series (rows) and their values
CREATE TABLE planning.TimeID (
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    ProductID NVARCHAR(255) NOT NULL,
    TimeID BIGINT NOT NULL,
    FormatID NVARCHAR(255),
    PRIMARY KEY (FactoryID, ProductLineID, ProductID, TimeID)
);

CREATE TABLE planning.ValueSeries (
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    ProductID NVARCHAR(255) NOT NULL,
    ValueSeriesID NVARCHAR(255) NOT NULL,
    ValueSeriesNo INT NOT NULL DEFAULT 0,
    NameShort NVARCHAR(255),
    NameLong NVARCHAR(MAX),
    CommentUser NVARCHAR(MAX),
    CommentDev NVARCHAR(MAX),
    ImageName NVARCHAR(255),
    IsNumeric INT NOT NULL DEFAULT 1,
    VisibilityLevel INT NOT NULL DEFAULT 0,
    ValueSource NVARCHAR(255),
    ValueListID NVARCHAR(255),
    ValueFormatID NVARCHAR(255),
    Unit NVARCHAR(50),
    Scale INT NOT NULL DEFAULT 0,
    Effect NVARCHAR(255),
    EffectParameter NVARCHAR(MAX),
    AllowZero INT NOT NULL DEFAULT 1,
    PRIMARY KEY (FactoryID, ProductLineID, ProductID, ValueSeriesID)
);

CREATE TABLE planning.Value (
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    ProductID NVARCHAR(255) NOT NULL,
    ValueSeriesID NVARCHAR(255) NOT NULL,
    TimeID BIGINT NOT NULL,
    ValueInt FLOAT,
    ValueText NVARCHAR(MAX),
    ValueFormula NVARCHAR(MAX),
    ValueComment NVARCHAR(MAX),
    PRIMARY KEY (FactoryID, ProductLineID, ProductID, ValueSeriesID, TimeID)
);

-- cell ranges of a product's PDT with a format and a protection flag
CREATE TABLE planning.ProductRange (
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    ProductID NVARCHAR(255) NOT NULL,
    DFRange NVARCHAR(255) NOT NULL,
    FormatID NVARCHAR(255),
    ProtectedFlag INT NOT NULL DEFAULT 0
);

-- user statements (comments) on a product
CREATE TABLE planning.Statement (
    StatementKey INT IDENTITY(1,1),
    FactoryID NVARCHAR(255) NOT NULL,
    ProductLineID NVARCHAR(255) NOT NULL,
    ProductID NVARCHAR(255) NOT NULL,
    ActionType NVARCHAR(100),
    Statement NVARCHAR(MAX),
    IPAddresses NVARCHAR(255),
    PCName NVARCHAR(255),
    ProcessorCode NVARCHAR(255),
    IsDeleted INT NOT NULL DEFAULT 0,
    IsResolved INT NOT NULL DEFAULT 0,
    UserName NVARCHAR(256),
    Timestamp DATETIME NOT NULL
);

-- HTML pages saved for the cluster (e.g. the cluster's start page), by name
CREATE TABLE planning.HTMLPage (
    MG_Name NVARCHAR(255) NOT NULL PRIMARY KEY,
    MG_CategoryName NVARCHAR(255),
    MA_ProfileName NVARCHAR(255),
    MA_CostCenter NVARCHAR(255),
    Resource NVARCHAR(255),
    HTMLContents NVARCHAR(MAX),
    Modified DATETIME,
    ModifiedBy NVARCHAR(256)
);
