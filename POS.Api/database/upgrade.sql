-- POS: cambios de esquema para instalaciones que ya existen (schema.sql ya los trae).
-- Corre en cada arranque y con `POS --migrate`, ignorando errores: cada sentencia se puede repetir.
-- Sin puntos y comas dentro de textos o comentarios, sin arrobas ni signos de interrogacion.

-- Productos que no controlan existencia (se lee como COALESCE(controla_stock,1)).
ALTER TABLE productos ADD COLUMN IF NOT EXISTS controla_stock TINYINT(1) NULL DEFAULT 1;

-- Entradas y salidas de efectivo del turno (el corte y el cierre toleran que falte la tabla).
CREATE TABLE IF NOT EXISTS movimientos_caja (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  turno_id   INT NOT NULL,
  tipo       VARCHAR(10) NOT NULL,
  monto      DECIMAL(12,2) NOT NULL,
  motivo     VARCHAR(200) NULL,
  usuario_id INT NULL,
  creado_en  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_movcaja_turno (turno_id, tipo)
);

-- Abonos de clientes a credito, y el turno y metodo con que entran a la caja.
CREATE TABLE IF NOT EXISTS abonos (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  cliente_id INT NOT NULL,
  venta_id   BIGINT NULL,
  monto      DECIMAL(12,2) NOT NULL,
  usuario_id INT NULL,
  turno_id   INT NULL,
  metodo     VARCHAR(20) NOT NULL DEFAULT 'efectivo',
  creado_en  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_abonos_cliente (cliente_id)
);
ALTER TABLE abonos
  ADD COLUMN IF NOT EXISTS turno_id INT NULL,
  ADD COLUMN IF NOT EXISTS metodo VARCHAR(20) NOT NULL DEFAULT 'efectivo',
  ADD KEY IF NOT EXISTS ix_abonos_turno (turno_id, metodo);

-- Ventas: descuento, entrega a domicilio (con su contacto) y origen (tienda o fonda) para el corte.
ALTER TABLE ventas
  ADD COLUMN IF NOT EXISTS descuento DECIMAL(12,2) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS origen VARCHAR(12) NOT NULL DEFAULT 'tienda',
  ADD COLUMN IF NOT EXISTS entrega VARCHAR(12) NOT NULL DEFAULT 'mostrador',
  ADD COLUMN IF NOT EXISTS cliente_nombre VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS telefono VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS direccion VARCHAR(255) NULL;

-- Renglones de comanda: llave del dispositivo para que un reenvio no duplique el renglon.
ALTER TABLE comanda_detalle
  ADD COLUMN IF NOT EXISTS clave VARCHAR(64) NULL,
  ADD UNIQUE KEY IF NOT EXISTS uq_comanda_detalle_clave (comanda_id, clave);
