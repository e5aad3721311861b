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
