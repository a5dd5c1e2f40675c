-- Stand-in for the Sybase ASE server's catalog: gives a PostgreSQL database what the ASE code
-- reads, under ASE's names, over PostgreSQL's own catalogs. Tables live in schema dbo; these
-- objects live in schema ase, which sysobjects leaves out. Loaded by stubs/ase-server.sh.
create schema if not exists ase;
create schema if not exists dbo;

do $$ begin create domain ase.datetime as timestamp; exception when duplicate_object then null; end $$;
do $$ begin create domain ase.tinyint as smallint check (value between 0 and 255); exception when duplicate_object then null; end $$;

create or replace function ase.user_schema(nsp oid) returns boolean language sql stable as $$
  select nspname not like 'pg\_%' and nspname not in ('information_schema', 'ase') from pg_namespace where oid = nsp $$;

-- The database owner is 'dbo'; an owner id (uid) is the id of the object's schema.
create or replace function ase.user_name() returns varchar language sql stable as $$
  select (case when pg_get_userbyid(datdba) = current_user then 'dbo' else current_user end)::varchar
    from pg_database where datname = current_database() $$;
create or replace function ase.user_name(uid int) returns varchar language sql stable as $$
  select nspname::varchar from pg_namespace where oid = uid $$;

create or replace view ase.sysobjects as
  select c.oid::int as id, c.relname::varchar as name, (case c.relkind when 'r' then 'U' else 'V' end)::varchar as type,
         c.relnamespace::int as uid, 0 as deltrig
    from pg_class c where c.relkind in ('r', 'v') and ase.user_schema(c.relnamespace)
  union all
  select p.oid::int, p.proname::varchar, 'P', p.pronamespace::int, 0
    from pg_proc p where p.prokind in ('f', 'p') and ase.user_schema(p.pronamespace)
  union all
  select t.oid::int, t.tgname::varchar, 'TR', c.relnamespace::int, t.tgrelid::int
    from pg_trigger t join pg_class c on c.oid = t.tgrelid where not t.tgisinternal and ase.user_schema(c.relnamespace);

-- status bit 8: the column takes null.
create or replace view ase.syscolumns as
  select a.attrelid::int as id, a.attnum::int as colid, a.attname::varchar as name, a.atttypid::int as usertype,
         case when a.atttypid in ('bpchar'::regtype, 'varchar'::regtype) then a.atttypmod - 4 else a.attlen end as length,
         case when a.atttypid = 'numeric'::regtype and a.atttypmod >= 4 then ((a.atttypmod - 4) >> 16) & 65535 end as prec,
         case when a.atttypid = 'numeric'::regtype and a.atttypmod >= 4 then (a.atttypmod - 4) & 65535 end as scale,
         case when a.attnotnull then 0 else 8 end as status
    from pg_attribute a where a.attnum > 0 and not a.attisdropped;

create or replace view ase.systypes as
  select t.oid::int as usertype,
         (case t.typname when 'int4' then 'int' when 'int2' then 'smallint' when 'int8' then 'bigint'
            when 'bpchar' then 'char' when 'float8' then 'float' when 'float4' then 'real' else t.typname end)::varchar as name
    from pg_type t;

-- indid numbers a table's indexes from 1, the primary key first; status bit 2: unique, bit 2048: primary key.
create or replace view ase.sysindexes as
  select i.indrelid::int as id,
         (row_number() over (partition by i.indrelid order by i.indisprimary desc, i.indexrelid))::int as indid,
         c.relname::varchar as name,
         (case when i.indisunique then 2 else 0 end) + (case when i.indisprimary then 2048 else 0 end) as status
    from pg_index i join pg_class c on c.oid = i.indexrelid;

create or replace function ase.index_col(objname text, indid int, keyn int) returns varchar language sql stable as $$
  select a.attname::varchar
    from ase.sysobjects o join ase.sysindexes s on s.id = o.id
    join pg_index i on i.indexrelid = (select ic.oid from pg_class ic where ic.relname = s.name and ic.relnamespace = o.uid)
    join pg_attribute a on a.attrelid = i.indrelid and a.attnum = i.indkey[keyn - 1]
   where o.name = objname and o.type = 'U' and s.indid = index_col.indid and keyn between 1 and i.indnkeyatts $$;

create or replace view ase.syscomments as
  select c.oid::int as id, 1 as colid, ('create view ' || c.relname || ' as' || chr(10) || pg_get_viewdef(c.oid))::text as text
    from pg_class c where c.relkind = 'v' and ase.user_schema(c.relnamespace)
  union all
  select p.oid::int, 1, pg_get_functiondef(p.oid)::text
    from pg_proc p where p.prokind in ('f', 'p') and ase.user_schema(p.pronamespace)
  union all
  select t.oid::int, 1, pg_get_triggerdef(t.oid)::text from pg_trigger t where not t.tgisinternal;

grant usage on schema ase to public;
grant select on all tables in schema ase to public;
