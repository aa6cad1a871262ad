-- Example for the README: a table created and filled twice (GO 2), two result sets, a PRINT and a RAISERROR.
DROP TABLE IF EXISTS clientes;
CREATE TABLE clientes (id int, nombre nvarchar(40), ciudad nvarchar(30));
GO
INSERT INTO clientes VALUES (1, 'Ana Martínez', 'Sevilla'), (2, 'Begoña Ruiz', 'Bilbao');
GO 2
PRINT 'Clientes cargados.';
SELECT id, nombre, ciudad FROM clientes ORDER BY id;
SELECT ciudad, COUNT(*) AS total FROM clientes GROUP BY ciudad;
RAISERROR('Hay clientes duplicados.', 16, 1);
GO
