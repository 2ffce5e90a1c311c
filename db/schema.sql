-- The tables and columns that the library's SQL names, for MariaDB, in the database dbo.
CREATE TABLE IF NOT EXISTS USUARIO (
    id_usuario      VARCHAR(30) NOT NULL PRIMARY KEY,
    ImagenFirma     LONGBLOB NULL,
    TipoImagenFirma VARCHAR(10) NULL
);

CREATE TABLE IF NOT EXISTS CERTIFICADO_DIGITAL (
    id_certificado          INT NOT NULL PRIMARY KEY,
    serial                  VARCHAR(64) NOT NULL,
    nomcertificado          VARCHAR(255) NULL,
    datospropietario        VARCHAR(255) NULL,
    datosemisor             VARCHAR(255) NULL,
    estado_certificado      CHAR(1) NOT NULL DEFAULT 'A',
    CERTIFICADO_DE_SERVIDOR INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS CERTIFICADO_AUTORIZADO (
    id_certificado INT NOT NULL,
    ID_USUARIO     VARCHAR(30) NOT NULL,
    id_tipodoc     BIGINT NOT NULL,
    PRIMARY KEY (id_certificado, ID_USUARIO, id_tipodoc)
);
