-- The tenants database: one row for each tenant database the service runs. The two rows are the
-- README's example on the SQL Server stand-in; list your own tenants instead.
CREATE TABLE tTenant (
    Organization NVARCHAR(100) NOT NULL,
    ConnectionString NVARCHAR(1000) NOT NULL
);
INSERT INTO tTenant (Organization, ConnectionString) VALUES
    ('Tenant1', 'Server=127.0.0.1,14330;Database=Tenant1;User Id=sa;Password=any;Encrypt=false'),
    ('Tenant2', 'Server=127.0.0.1,14330;Database=Tenant2;User Id=sa;Password=any;Encrypt=false');
