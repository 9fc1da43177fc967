-- The CashPOS tables that the service reads and watches, in PostgreSQL's dialect: one column per
-- property of the classes in CashPOSMQManager.cs, NOT NULL where the property is not nullable.

CREATE TABLE system_default (
    Default_Name text NOT NULL,
    Default_Value text
);

CREATE TABLE AssessmentType (
    AssessmentTypeId bigint NOT NULL,
    Description text
);

CREATE TABLE Purchase_Order (
    Purchase_Order_ID bigint NOT NULL,
    Supplier_ID bigint NOT NULL,
    Create_Date timestamp NOT NULL,
    Authorized_Date timestamp,
    Initiator_ID bigint NOT NULL,
    Authorizer_ID bigint,
    Supplier_Contact text,
    Terms text,
    Payment_Method_ID integer,
    Special_Instructions text,
    Sent_To_Supplier timestamp,
    Purchase_Order_Status_ID integer NOT NULL,
    Supplier_Reference text,
    Is_Consignement boolean,
    Purchase_Order_Type_ID integer NOT NULL,
    Vat_Percentage numeric,
    Consignment_Percentage numeric,
    Consignment_Type_ID integer,
    Store_ID bigint,
    Purchase_Order_No text,
    Server_Uploaded boolean NOT NULL,
    Keyline_Availability numeric,
    Keyline_Availability_PostOrder numeric,
    Keyline_Availability_Projected numeric,
    General_Availability numeric,
    General_Availability_PostOrder numeric,
    General_Availability_Projected numeric,
    Promo_Availability numeric,
    Promo_Availability_PostOrder numeric,
    Promo_Availability_Projected numeric,
    Promotion_ID bigint
);

CREATE TABLE Stock_Receipt (
    Stock_Receipt_ID bigint NOT NULL,
    Created timestamp NOT NULL,
    System_User_ID bigint NOT NULL,
    Purchase_Order_ID bigint,
    Back_Order_Date timestamp,
    Invoice_Number text,
    Comments text,
    Payment_Method_ID integer,
    is_Consignment boolean NOT NULL,
    Authoriser_ID bigint,
    Store_ID bigint NOT NULL,
    Stock_Receipt_Status_ID integer NOT NULL,
    Supplier_ID bigint NOT NULL,
    Consignment_Percentage numeric,
    Supplier_Disc numeric,
    Authorised_Date timestamp,
    is_IBT_Transfer boolean,
    Online_IBT_ID bigint,
    is_Online_Invoice boolean,
    CCW_Last_Status text,
    Online_Invoice_ID bigint,
    Keyline_Availability numeric,
    General_Availability numeric,
    Promo_Availability numeric
);
