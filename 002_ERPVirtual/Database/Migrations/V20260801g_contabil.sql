-- Contábil: plano de contas, centros de custo, regras e lançamentos.

CREATE TABLE plano_contas (
    id                 uuid PRIMARY KEY,
    empresa_id         uuid,
    codigo             text,
    descricao          text,
    tipo               text,
    natureza           text,
    nivel              integer,
    conta_pai_id       uuid,
    analitica          boolean,
    codigo_referencial text,
    ativo              boolean,
    criado_por         text,
    alterado_por       text,
    created_at         timestamp DEFAULT NOW(),
    updated_at         timestamp
);

CREATE TABLE centro_custo (
    id         uuid PRIMARY KEY,
    empresa_id uuid,
    codigo     text,
    descricao  text,
    ativo      boolean,
    criado_em  timestamp DEFAULT NOW(),
    criado_por text
);

CREATE TABLE regra_contabilizacao (
    id               uuid PRIMARY KEY,
    empresa_id       uuid,
    evento           text,
    descricao        text,
    conta_debito_id  uuid,
    conta_credito_id uuid,
    historico_padrao text,
    ativo            boolean,
    created_at       timestamp DEFAULT NOW(),
    updated_at       timestamp
);

CREATE TABLE lancamento_contabil (
    id               uuid PRIMARY KEY,
    empresa_id       uuid,
    numero           integer,
    data_lancamento  timestamp,
    data_competencia timestamp,
    historico        text,
    origem           text,
    documento_tipo   text,
    documento_numero text,
    valor_total      numeric,
    conferido        boolean,
    status           text,
    observacoes      text,
    baixa_id         uuid,
    origem_id        uuid,
    criado_por       text,
    alterado_por     text,
    created_at       timestamp DEFAULT NOW(),
    updated_at       timestamp
);

CREATE TABLE lancamento_partida (
    id                     uuid PRIMARY KEY,
    lancamento_id          uuid,
    conta_id               uuid,
    conta_codigo           text,
    conta_descricao        text,
    tipo                   text,
    valor                  numeric,
    historico_complementar text,
    centro_custo_id        uuid,
    ordem                  integer,
    created_at             timestamp DEFAULT NOW()
);
