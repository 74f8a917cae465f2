CREATE TABLE ZalletroWeedingWishes (
    Name nvarchar(100) NOT NULL,
    Message nvarchar(max) NOT NULL
);
