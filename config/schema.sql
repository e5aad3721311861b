-- The plainest tables the plug-in reads and writes: a translation memory (MEM) and a termbase (GLOSSARY).
create extension if not exists pg_trgm;

create table if not exists mem (
  src text not null,
  tra text not null,
  author text,
  date timestamp default now(),
  changer text,
  changedate timestamp,
  props text,
  context text
);
create index if not exists mem_src_trgm on mem using gin (src gin_trgm_ops);

create table if not exists glossary (
  src text not null,
  tra text not null,
  note text,
  props text
);

-- The languages of each table (read by the plug-in's structure reading: the first of meta_view,
-- meta_info, meta, options that exists).
create table if not exists meta_info (
  table_schema text not null default 'public',
  table_name text not null,
  src_lang text,
  tra_lang text
);
insert into meta_info (table_name, src_lang, tra_lang)
  select t, 'en-US', 'fr-FR' from (values ('mem'), ('glossary')) as v(t)
  where not exists (select 1 from meta_info where table_name = t);
