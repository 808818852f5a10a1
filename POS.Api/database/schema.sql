-- POS: esquema de la base (MariaDB 10.11). Lo aplica `POS --setup-db` sobre la base ya creada.
-- El asistente parte el archivo en cada punto y coma y quita las lineas de solo comentario:
-- aqui no van triggers, procedimientos ni puntos y comas dentro de textos o comentarios.
-- Se puede volver a correr: las tablas que ya existen y las filas semilla se respetan.
-- Ids de LAST_INSERT_ID: AUTO_INCREMENT. Dinero y cantidades: DECIMAL. Banderas: TINYINT(1).
-- Tablas de una sola fila (negocio, negocio_logo, config_smtp, seguridad, licencia, config_mp_*): id=1.
-- Los nombres de las llaves unicas deciden el mensaje del 409 en Program.cs
-- (sku, codigo, usuario, caja_abierta, cajas, mesas).

-- ===== Usuarios, bitacora y cajas =====
CREATE TABLE IF NOT EXISTS usuarios (
  id            INT AUTO_INCREMENT PRIMARY KEY,
  usuario       VARCHAR(50)  NOT NULL,
  nombre        VARCHAR(120) NOT NULL,
  password_hash VARCHAR(100) NOT NULL,
  rol           VARCHAR(20)  NOT NULL DEFAULT 'cajero',
  permisos      VARCHAR(500) NULL DEFAULT '',
  activo        TINYINT(1)   NOT NULL DEFAULT 1,
  UNIQUE KEY uq_usuarios_usuario (usuario)
);

-- usuario_id sin llave foranea: compras, mantenimiento y Mercado Pago registran 0 o NULL (sistema).
CREATE TABLE IF NOT EXISTS auditoria (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  usuario_id INT NULL,
  accion     VARCHAR(150) NOT NULL,
  detalle    TEXT NULL,
  creado_en  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_auditoria_creado (creado_en)
);

CREATE TABLE IF NOT EXISTS cajas (
  id     INT AUTO_INCREMENT PRIMARY KEY,
  nombre VARCHAR(60) NOT NULL,
  activa TINYINT(1)  NOT NULL DEFAULT 1,
  UNIQUE KEY uq_cajas_nombre (nombre)
);

-- ===== Datos del negocio y configuracion =====
CREATE TABLE IF NOT EXISTS negocio (
  id         INT PRIMARY KEY,
  nombre     VARCHAR(150) NULL,
  direccion  VARCHAR(255) NULL,
  telefono   VARCHAR(40)  NULL,
  rfc        VARCHAR(20)  NULL,
  usa_ventas TINYINT(1)   NOT NULL DEFAULT 1,
  usa_fonda  TINYINT(1)   NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS negocio_logo (
  id          INT PRIMARY KEY,
  imagen      MEDIUMBLOB  NOT NULL,
  tipo        VARCHAR(30) NOT NULL,
  actualizado DATETIME    NOT NULL
);

CREATE TABLE IF NOT EXISTS config_smtp (
  id      INT PRIMARY KEY,
  activo  TINYINT(1)   NOT NULL DEFAULT 0,
  host    VARCHAR(255) NULL,
  puerto  INT          NOT NULL DEFAULT 587,
  usuario VARCHAR(255) NULL,
  clave   VARCHAR(255) NULL,
  para    VARCHAR(500) NULL
);

CREATE TABLE IF NOT EXISTS impresoras (
  id             INT AUTO_INCREMENT PRIMARY KEY,
  nombre         VARCHAR(80)  NOT NULL,
  tipo           VARCHAR(20)  NOT NULL DEFAULT 'red',
  host           VARCHAR(120) NULL,
  puerto         INT          NOT NULL DEFAULT 9100,
  nombre_windows VARCHAR(150) NULL,
  zona           VARCHAR(30)  NOT NULL DEFAULT 'caja',
  activa         TINYINT(1)   NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS depto_impresora (
  departamento VARCHAR(100) NOT NULL PRIMARY KEY,
  impresora_id INT NOT NULL
);

CREATE TABLE IF NOT EXISTS reportes_bug (
  id             BIGINT AUTO_INCREMENT PRIMARY KEY,
  usuario_id     INT NULL,
  usuario_nombre VARCHAR(120) NULL,
  caja           VARCHAR(60)  NULL,
  modulo         VARCHAR(60)  NULL,
  version        VARCHAR(40)  NULL,
  descripcion    TEXT NOT NULL,
  contexto       MEDIUMTEXT NULL,
  enviado        TINYINT(1) NOT NULL DEFAULT 0,
  creado_en      DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_reportes_bug_creado (creado_en)
);

-- Llave de datos de los respaldos (ClaveDatos).
CREATE TABLE IF NOT EXISTS seguridad (
  id                INT PRIMARY KEY,
  dek_local         BLOB NULL,
  dek_rsa           TEXT NULL,
  dek_recovery      VARCHAR(128) NULL,
  recovery_salt     VARCHAR(64)  NULL,
  recovery_nonce    VARCHAR(64)  NULL,
  recovery_verifier VARCHAR(64)  NULL,
  huella            VARCHAR(128) NULL,
  creado            DATETIME NULL
);

-- Licencia (LicenciaServicio): la demo arranca con la primera consulta, no hay fila semilla.
CREATE TABLE IF NOT EXISTS licencia (
  id                 INT PRIMARY KEY,
  contenido          MEDIUMTEXT NULL,
  cliente            VARCHAR(150) NULL,
  tipo               VARCHAR(20)  NULL,
  vence              DATETIME NULL,
  huella             VARCHAR(128) NULL,
  usuario            VARCHAR(150) NULL,
  secreto            BLOB NULL,
  cache              MEDIUMBLOB NULL,
  revalidado_en      DATETIME NULL,
  gracia_hasta       DATETIME NULL,
  demo_inicio        DATETIME NULL,
  demo_online_inicio DATETIME NULL,
  version_tope       VARCHAR(40) NULL,
  reloj              BLOB NULL,
  aviso_vence        DATE NULL,
  subido_en          DATETIME NULL
);

-- ===== Catalogo =====
CREATE TABLE IF NOT EXISTS productos (
  id             INT AUTO_INCREMENT PRIMARY KEY,
  sku            VARCHAR(64)  NULL,
  descripcion    VARCHAR(200) NOT NULL,
  es_granel      TINYINT(1)   NOT NULL DEFAULT 0,
  unidad_base    VARCHAR(20)  NULL DEFAULT 'pieza',
  costo          DECIMAL(12,2) NOT NULL DEFAULT 0,
  precio_base    DECIMAL(12,2) NOT NULL DEFAULT 0,
  precio_mayoreo DECIMAL(12,2) NOT NULL DEFAULT 0,
  existencia     DECIMAL(12,3) NOT NULL DEFAULT 0,
  stock_minimo   DECIMAL(12,3) NOT NULL DEFAULT 0,
  stock_maximo   DECIMAL(12,3) NOT NULL DEFAULT 0,
  iva_tasa       DECIMAL(6,4)  NOT NULL DEFAULT 0,
  impuesto2_tasa DECIMAL(6,4)  NOT NULL DEFAULT 0,
  departamento   VARCHAR(100) NULL,
  ambito         VARCHAR(10)  NOT NULL DEFAULT 'tienda',
  clave_sat      VARCHAR(20)  NULL,
  unidad_sat     VARCHAR(20)  NULL,
  controla_stock TINYINT(1)   NULL DEFAULT 1,
  activo         TINYINT(1)   NOT NULL DEFAULT 1,
  creado_en      DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY uq_productos_sku (sku),
  KEY ix_productos_descripcion (activo, descripcion),
  KEY ix_productos_departamento (departamento)
);

-- Presentaciones (cajas, paquetes): factor = unidades base por presentacion.
CREATE TABLE IF NOT EXISTS presentaciones (
  id            INT AUTO_INCREMENT PRIMARY KEY,
  producto_id   INT NOT NULL,
  tipo          VARCHAR(30)  NULL,
  nombre        VARCHAR(100) NOT NULL,
  codigo_barras VARCHAR(64)  NULL,
  factor        DECIMAL(12,4) NOT NULL DEFAULT 1,
  precio        DECIMAL(12,2) NOT NULL DEFAULT 0,
  es_default    TINYINT(1) NOT NULL DEFAULT 0,
  activo        TINYINT(1) NOT NULL DEFAULT 1,
  UNIQUE KEY uq_presentaciones_codigo (codigo_barras),
  KEY ix_presentaciones_producto (producto_id)
);

CREATE TABLE IF NOT EXISTS producto_imagen (
  producto_id INT NOT NULL PRIMARY KEY,
  imagen      MEDIUMBLOB  NOT NULL,
  tipo        VARCHAR(20) NOT NULL,
  actualizado DATETIME    NOT NULL
);

-- Kardex: cantidad en unidad base, negativa = salida.
CREATE TABLE IF NOT EXISTS inventario_movimientos (
  id          BIGINT AUTO_INCREMENT PRIMARY KEY,
  producto_id INT NOT NULL,
  tipo        VARCHAR(10) NOT NULL,
  cantidad    DECIMAL(12,3) NOT NULL,
  referencia  VARCHAR(255) NULL,
  usuario_id  INT NULL,
  creado_en   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_invmov_producto (producto_id),
  KEY ix_invmov_creado (creado_en)
);

CREATE TABLE IF NOT EXISTS compras (
  id             BIGINT AUTO_INCREMENT PRIMARY KEY,
  producto_id    INT NOT NULL,
  cantidad       DECIMAL(12,3) NOT NULL,
  costo_unitario DECIMAL(12,2) NULL,
  precio_venta   DECIMAL(12,2) NULL,
  proveedor      VARCHAR(150) NULL,
  total          DECIMAL(14,2) NULL,
  usuario_id     INT NULL,
  fecha          DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_compras_fecha (fecha)
);

-- ===== Caja: turnos, ventas y pagos =====
-- caja_abierta solo tiene valor mientras el turno esta abierto: un turno abierto por caja.
CREATE TABLE IF NOT EXISTS turnos (
  id             INT AUTO_INCREMENT PRIMARY KEY,
  usuario_id     INT NOT NULL,
  caja           VARCHAR(60) NOT NULL,
  fondo_inicial  DECIMAL(12,2) NOT NULL DEFAULT 0,
  estado         VARCHAR(10) NOT NULL DEFAULT 'abierto',
  abierto_en     DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  cerrado_en     DATETIME NULL,
  total_efectivo DECIMAL(12,2) NULL,
  total_esperado DECIMAL(12,2) NULL,
  diferencia     DECIMAL(12,2) NULL,
  caja_abierta   VARCHAR(60) AS (IF(estado = 'abierto', caja, NULL)) STORED,
  UNIQUE KEY uq_turnos_caja_abierta (caja_abierta),
  KEY ix_turnos_caja (caja, estado)
);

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

CREATE TABLE IF NOT EXISTS ventas (
  id             BIGINT AUTO_INCREMENT PRIMARY KEY,
  folio          VARCHAR(80) NULL,
  turno_id       INT NOT NULL,
  usuario_id     INT NOT NULL,
  cliente_id     INT NULL,
  subtotal       DECIMAL(12,2) NOT NULL DEFAULT 0,
  iva            DECIMAL(12,2) NOT NULL DEFAULT 0,
  descuento      DECIMAL(12,2) NOT NULL DEFAULT 0,
  total          DECIMAL(12,2) NOT NULL DEFAULT 0,
  estado         VARCHAR(12) NOT NULL,
  origen         VARCHAR(12) NOT NULL DEFAULT 'tienda',
  entrega        VARCHAR(12) NOT NULL DEFAULT 'mostrador',
  cliente_nombre VARCHAR(150) NULL,
  telefono       VARCHAR(40)  NULL,
  direccion      VARCHAR(255) NULL,
  creado_en      DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_ventas_turno (turno_id, estado),
  KEY ix_ventas_cliente (cliente_id, estado),
  KEY ix_ventas_creado (creado_en)
);

-- cantidad = lo vigente (las cancelaciones parciales la reducen y suman cancelada_cantidad).
CREATE TABLE IF NOT EXISTS venta_detalle (
  id                 BIGINT AUTO_INCREMENT PRIMARY KEY,
  venta_id           BIGINT NOT NULL,
  producto_id        INT NOT NULL,
  presentacion_id    INT NULL,
  descripcion        VARCHAR(200) NOT NULL,
  cantidad           DECIMAL(12,3) NOT NULL,
  precio_unit        DECIMAL(12,2) NOT NULL,
  importe            DECIMAL(12,2) NOT NULL,
  cancelada_cantidad DECIMAL(12,3) NOT NULL DEFAULT 0,
  KEY ix_vdet_venta (venta_id),
  KEY ix_vdet_producto (producto_id)
);

CREATE TABLE IF NOT EXISTS pagos (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  venta_id   BIGINT NOT NULL,
  metodo     VARCHAR(30) NOT NULL,
  monto      DECIMAL(12,2) NOT NULL,
  recibido   DECIMAL(12,2) NULL,
  referencia VARCHAR(120) NULL,
  KEY ix_pagos_venta (venta_id, metodo)
);

-- Carritos en espera: lineas es el JSON de las partidas.
CREATE TABLE IF NOT EXISTS ventas_pausadas (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  caja       VARCHAR(60) NULL,
  usuario_id INT NULL,
  nombre     VARCHAR(100) NOT NULL DEFAULT '',
  lineas     LONGTEXT NOT NULL,
  total      DECIMAL(12,2) NOT NULL DEFAULT 0,
  creado_en  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- ===== Clientes (credito) =====
CREATE TABLE IF NOT EXISTS clientes (
  id             INT AUTO_INCREMENT PRIMARY KEY,
  nombre         VARCHAR(150) NOT NULL,
  telefono       VARCHAR(40) NULL,
  rfc            VARCHAR(20) NULL,
  limite_credito DECIMAL(12,2) NOT NULL DEFAULT 0,
  saldo          DECIMAL(12,2) NOT NULL DEFAULT 0,
  activo         TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS abonos (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  cliente_id INT NOT NULL,
  venta_id   BIGINT NULL,
  monto      DECIMAL(12,2) NOT NULL,
  usuario_id INT NULL,
  turno_id   INT NULL,
  metodo     VARCHAR(20) NOT NULL DEFAULT 'efectivo',
  creado_en  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_abonos_cliente (cliente_id),
  KEY ix_abonos_turno (turno_id, metodo)
);

-- ===== Cuentas por pagar (proveedores) =====
CREATE TABLE IF NOT EXISTS cuentas_pagar (
  id          BIGINT AUTO_INCREMENT PRIMARY KEY,
  proveedor   VARCHAR(150) NOT NULL,
  concepto    VARCHAR(200) NULL,
  factura     VARCHAR(60)  NULL,
  monto       DECIMAL(12,2) NOT NULL,
  saldo       DECIMAL(12,2) NOT NULL,
  estado      VARCHAR(12) NOT NULL DEFAULT 'pendiente',
  vencimiento DATE NULL,
  notas       TEXT NULL,
  usuario_id  INT NULL,
  creado_en   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_cxp_estado (estado, vencimiento)
);

CREATE TABLE IF NOT EXISTS cuentas_pagar_abonos (
  id         BIGINT AUTO_INCREMENT PRIMARY KEY,
  cuenta_id  BIGINT NOT NULL,
  monto      DECIMAL(12,2) NOT NULL,
  factura    VARCHAR(60) NULL,
  metodo     VARCHAR(20) NOT NULL DEFAULT 'efectivo',
  notas      TEXT NULL,
  usuario_id INT NULL,
  creado_en  DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_cxpab_cuenta (cuenta_id)
);

-- ===== Fonda: mesas y comandas =====
-- numero_activo solo tiene valor en mesas activas: el numero de una mesa dada de baja se puede reusar.
CREATE TABLE IF NOT EXISTS mesas (
  id            INT AUTO_INCREMENT PRIMARY KEY,
  numero        VARCHAR(20) NOT NULL,
  area          VARCHAR(50) NULL,
  estado        VARCHAR(10) NOT NULL DEFAULT 'libre',
  activo        TINYINT(1)  NOT NULL DEFAULT 1,
  numero_activo VARCHAR(20) AS (IF(activo = 1, numero, NULL)) STORED,
  UNIQUE KEY uq_mesas_numero (numero_activo)
);

CREATE TABLE IF NOT EXISTS comandas (
  id             BIGINT AUTO_INCREMENT PRIMARY KEY,
  mesa_id        INT NULL,
  tipo           VARCHAR(10) NOT NULL DEFAULT 'mesa',
  turno_id       INT NOT NULL,
  usuario_id     INT NOT NULL,
  comensales     INT NOT NULL DEFAULT 1,
  cliente_id     INT NULL,
  cliente_nombre VARCHAR(150) NULL,
  telefono       VARCHAR(40)  NULL,
  direccion      VARCHAR(255) NULL,
  total          DECIMAL(12,2) NOT NULL DEFAULT 0,
  estado         VARCHAR(10) NOT NULL DEFAULT 'abierta',
  venta_id       BIGINT NULL,
  abierto_en     DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  cerrado_en     DATETIME NULL,
  KEY ix_comandas_mesa (mesa_id, estado),
  KEY ix_comandas_tipo (tipo, estado)
);

-- clave: llave del renglon que manda el dispositivo (reenvio idempotente).
CREATE TABLE IF NOT EXISTS comanda_detalle (
  id              BIGINT AUTO_INCREMENT PRIMARY KEY,
  comanda_id      BIGINT NOT NULL,
  producto_id     INT NOT NULL,
  presentacion_id INT NULL,
  descripcion     VARCHAR(200) NOT NULL,
  cantidad        DECIMAL(12,3) NOT NULL,
  precio_unit     DECIMAL(12,2) NOT NULL,
  importe         DECIMAL(12,2) NOT NULL,
  notas           VARCHAR(255) NULL,
  comensal        INT NOT NULL DEFAULT 1,
  clave           VARCHAR(64) NULL,
  estado          VARCHAR(12) NOT NULL DEFAULT 'pendiente',
  UNIQUE KEY uq_comanda_detalle_clave (comanda_id, clave),
  KEY ix_comanda_detalle_estado (comanda_id, estado)
);

-- ===== Mercado Pago (secretos cifrados con SecretBox) =====
CREATE TABLE IF NOT EXISTS config_mp_app (
  id                    INT PRIMARY KEY,
  client_id             VARCHAR(100) NOT NULL,
  client_secret_cifrado BLOB NOT NULL,
  redirect_uri          VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS terminal_mp (
  caja            VARCHAR(60) NOT NULL PRIMARY KEY,
  device_id       VARCHAR(100) NULL,
  token_cifrado   BLOB NULL,
  refresh_cifrado BLOB NULL,
  token_expira    DATETIME NULL,
  mp_user_id      VARCHAR(40) NULL,
  serie           VARCHAR(60) NULL,
  alias           VARCHAR(100) NULL,
  activo          TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS config_mp_webhook (
  id             INT PRIMARY KEY,
  secret_cifrado BLOB NOT NULL,
  actualizado    DATETIME NULL
);

CREATE TABLE IF NOT EXISTS config_mp_relay (
  id          INT PRIMARY KEY,
  eventos_url VARCHAR(255) NOT NULL,
  pull_cifrado BLOB NOT NULL,
  `cursor`    BIGINT NOT NULL DEFAULT 0,
  activo      TINYINT(1) NOT NULL DEFAULT 1,
  actualizado DATETIME NULL
);

-- Eventos ya recibidos (webhook o relay): la llave primaria descarta los repetidos.
CREATE TABLE IF NOT EXISTS webhook_mp_eventos (
  clave   VARCHAR(255) NOT NULL PRIMARY KEY,
  tipo    VARCHAR(100) NULL,
  data_id VARCHAR(150) NULL,
  estado  VARCHAR(40)  NULL
);

-- ===== Filas semilla =====
-- Usuario inicial admin / admin123 (hash BCrypt), rol admin con todos los permisos.
INSERT IGNORE INTO usuarios (usuario, nombre, password_hash, rol, permisos, activo)
VALUES ('admin', 'Administrador', '$2a$11$PbNuIJkS94xbfvZqFPS/qejWbjBi3coDWHPSjS0JwVMSogG8ONCg6', 'admin',
        'ventas,ventas_pausar,ventas_cancelar,fonda,fonda_cancelar,inventario,inventario_editar,inventario_eliminar,inventario_entradas,inventario_bajas,inventario_importar,clientes,clientes_abonos,corte,corte_cerrar,corte_movimientos,reportes,reportes_utilidad,usuarios,negocio,cajas',
        1);

-- Primera caja, para poder abrir turno sin pasar antes por la administracion de cajas.
INSERT IGNORE INTO cajas (nombre) VALUES ('Caja 1');
