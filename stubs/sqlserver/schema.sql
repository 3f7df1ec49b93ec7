-- Stand-in for SQL Server: the warehouse database (BODEGA) and the ERP's (EASYGESTIONEMPRESARIAL) on
-- MariaDB, with every table, column and procedure that the service reads or writes, and no rows.
-- start.sh loads it when it starts MariaDB.

drop database if exists EASYGESTIONEMPRESARIAL;
create database EASYGESTIONEMPRESARIAL character set utf8mb4;
use EASYGESTIONEMPRESARIAL;

create table tbl_articulos (
    codigo varchar(20) primary key,
    descripcion varchar(200),
    codigo_barra varchar(30),
    valor_pos int,
    valor_proveedor int
);

create table tbl_registro_fecha_lote (
    rfl_codigo varchar(20),
    rfl_lote_asignado varchar(30),
    rfl_lote varchar(30),
    rfl_fecha_elaboracion date,
    rfl_fecha_caducidad date,
    rfl_codigo_barras_unificado varchar(60)
);

create table GE_PAR_Empresas (pem_codigo varchar(10) primary key, pem_nombre varchar(100), pem_estado varchar(20));
create table GE_PAR_EmpresasIpServicios (pem_codigo varchar(10), pes_nombre varchar(50), pes_ip varchar(100));
create table pv_ipservidor (pem_codigo varchar(10));

create view VW_RM_Lotes as
    select a.codigo, a.descripcion, a.valor_proveedor as upa, l.rfl_lote_asignado as lote_asignado, l.rfl_lote as lote,
           l.rfl_fecha_elaboracion as elaboracion, l.rfl_fecha_caducidad as caducidad, a.codigo_barra,
           l.rfl_codigo_barras_unificado as codigo_unificado
    from tbl_articulos a join tbl_registro_fecha_lote l on l.rfl_codigo = a.codigo;

delimiter //
create procedure PA_RM_InformacioNEan(in ean varchar(60))
    select * from VW_RM_Lotes where codigo_barra = ean;
//
create procedure PA_RM_InformacionUnificada(in unificado varchar(60))
    select * from VW_RM_Lotes where codigo in (select rfl_codigo from tbl_registro_fecha_lote where rfl_codigo_barras_unificado = unificado);
//
create procedure PA_RM_InformacioNoUnificada(in cod varchar(60))
    select * from VW_RM_Lotes where codigo = cod;
//
delimiter ;

drop database if exists BODEGA;
create database BODEGA character set utf8mb4;
use BODEGA;

create table PL_Usuarios (
    us_usuario varchar(50) primary key,
    us_pass varchar(100),
    us_nombre varchar(100)
);

create table UBICACION_BAP (
    UB_ID int auto_increment primary key,
    nombre varchar(50) unique
);

create table PL_Lote_Ub (
    lu_codigo varchar(20),
    lu_fecha_cad date,
    lu_fecha_elab date,
    lu_ubicacion_bap varchar(50),
    lu_lote_bap varchar(30),
    lu_stock int
);

create table PL_BODEGA (
    PR_COD varchar(20),
    ub_id int,
    stock int,
    VALOR_POS int,
    VALOR_PROVEEDOR int,
    stock_proveedor int
);

create table UBICACION (
    UB_ID int auto_increment primary key,
    PR_COD varchar(20),
    STOCKCAJA int
);

create table ABASTECIMIENTO_DET (
    ID int auto_increment primary key,
    pr_cod varchar(20),
    estado varchar(20)
);

create table ABASTESIMIENTO_UBICACION_CAB (
    id_movimiento int auto_increment primary key,
    usuario varchar(50),
    fecha datetime,
    estado varchar(20),
    tipo varchar(20),
    abu_tipo_movimiento varchar(30),
    abu_numero_documento varchar(30)
);

create table ABASTESIMIENTO_UBICACION (
    id_movimiento int,
    item int,
    codigo varchar(20),
    stock int,
    fecha datetime,
    usuario varchar(50),
    ub_id int,
    nombre_ubicaion varchar(50),
    tipo varchar(20),
    bodega_org varchar(20),
    bodega_des varchar(20),
    abu_tipo_movimiento varchar(30),
    abu_saldo int,
    abu_numero_documento varchar(30)
);

create table PL_PerchadoMovil (
    pm_registro int,
    pm_codigo varchar(20),
    pm_descripcion varchar(200),
    pm_ubicacion varchar(50),
    pm_stock int,
    pm_bodega varchar(20),
    pm_cantidad int,
    pm_valor_proveedor int,
    pm_lote_asignado varchar(30),
    pm_lote_producto varchar(30),
    pm_fecha_caducidad date,
    pm_fecha_elaboracion date,
    pm_perchador varchar(50),
    pm_fecha datetime,
    pm_tiempo time,
    pm_tarea_realizada varchar(30),
    pm_observacion varchar(50)
);

create table PL_AprovisionamientoPicking (
    ap_movimiento int,
    ap_mov_cab varchar(20),
    ap_estado varchar(50),
    ap_estado_abast varchar(20),
    ap_codigo varchar(20),
    ap_descripcion varchar(200),
    ap_nombre varchar(50),
    ap_ubicacion_bap int,
    ap_ubicacion_pk varchar(20),
    ap_cantidad_bap int,
    ap_unidades_bap int,
    ap_cantidad_picking int,
    ap_convertibilidad int,
    ap_cantidad_enviada int default 0,
    ap_observacion_aprovisionamiento varchar(50)
);

create table PL_AsignaListaSalida_tmp (
    asl_codigo varchar(20),
    asl_ubicacion varchar(50),
    asl_cantidad int,
    asl_usuario varchar(50),
    asl_estado varchar(20),
    asl_godega varchar(50)
);

create table PL_LotesAsignadosPicking (
    lap_codigo varchar(20),
    lap_lote varchar(30),
    lap_asignacion varchar(30),
    lap_estado char(1),
    lap_cantidad int
);

delimiter //
create procedure PA_PL_LoginUsuario(in usuario varchar(50), in pass varchar(100))
    select * from PL_Usuarios where us_usuario = usuario and us_pass = pass;
//
-- the BAP lots with stock of the products of the warehouse's last printed replenishment
create procedure PA_DatosPedidoLote(in estado varchar(60))
    select distinct l.lu_codigo, l.lu_fecha_cad, l.lu_ubicacion_bap, l.lu_lote_bap, l.lu_stock, a.codigo_barra,
           r.rfl_codigo_barras_unificado, r.rfl_lote, date_format(l.lu_fecha_cad, '%Y-%m-%d') as fecha, u.UB_ID,
           a.descripcion as PR_NOMBRE, p.ap_ubicacion_pk, p.ap_cantidad_enviada, p.ap_estado_abast,
           date_format(l.lu_fecha_elab, '%Y-%m-%d') as fechaela
    from PL_AprovisionamientoPicking p
    join PL_Lote_Ub l on l.lu_codigo = p.ap_codigo and l.lu_stock > 0
    join UBICACION_BAP u on u.nombre = l.lu_ubicacion_bap
    left join EASYGESTIONEMPRESARIAL.tbl_articulos a on a.codigo = l.lu_codigo
    left join EASYGESTIONEMPRESARIAL.tbl_registro_fecha_lote r on r.rfl_codigo = l.lu_codigo and r.rfl_lote_asignado = l.lu_lote_bap
    where p.ap_estado = estado and p.ap_observacion_aprovisionamiento like '% pk'
      and p.ap_movimiento = (select max(ap_movimiento) from PL_AprovisionamientoPicking where ap_estado = estado)
    order by l.lu_codigo, fecha;
//
delimiter ;
