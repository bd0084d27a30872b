-- Estoque: armazéns, saldos, movimentos, inventário e custos.

CREATE TABLE armazens (
    id           uuid PRIMARY KEY,
    codigo       serial,
    descricao    text,
    sigla        text,
    empresa_id   uuid,
    tipo         text,
    responsavel  text,
    telefone     text,
    cep          text,
    logradouro   text,
    numero       text,
    complemento  text,
    bairro       text,
    cidade       text,
    uf           text,
    observacoes  text,
    status       status_registro,
    criado_por   text,
    alterado_por text,
    created_at   timestamp DEFAULT NOW(),
    updated_at   timestamp
);

CREATE TABLE estoque_saldos (
    id            uuid PRIMARY KEY,
    produto_id    uuid,
    armazem_id    uuid,
    empresa_id    uuid,
    quantidade    numeric,
    custo_medio   numeric,
    lote          text,
    custo_total   numeric GENERATED ALWAYS AS (quantidade * custo_medio) STORED,
    data_validade timestamp,
    disponivel    numeric GENERATED ALWAYS AS (quantidade - reservado) STORED,
    localizacao   text,
    reservado     numeric DEFAULT 0,
    updated_at    timestamp
);

CREATE TABLE estoque_movimentos (
    id                 uuid PRIMARY KEY,
    numero             serial,
    empresa_id         uuid,
    produto_id         uuid,
    armazem_id         uuid,
    armazem_destino_id uuid,
    tipo               text,
    quantidade         numeric,
    custo_unitario     numeric,
    custo_total        numeric,
    documento_tipo     text,
    documento_id       uuid,
    documento_numero   text,
    lote               text,
    observacoes        text,
    data_movimento     timestamp,
    usuario_id         uuid,
    usuario_nome       text,
    created_at         timestamp DEFAULT NOW()
);

CREATE TABLE inventario (
    id                    uuid PRIMARY KEY,
    numero                serial,
    empresa_id            uuid,
    armazem_id            uuid,
    descricao             text,
    data_inventario       timestamp,
    responsavel           text,
    status                text,
    observacoes           text,
    criado_por            text,
    ajustado_em           timestamp,
    ajustado_por          text,
    alterado_por          text,
    created_at            timestamp DEFAULT NOW(),
    motivo_cancelamento   text,
    qtd_itens_divergentes integer,
    qtd_total_itens       integer,
    snapshot_em           timestamp,
    updated_at            timestamp,
    valor_diferenca_total numeric
);

CREATE TABLE inventario_item (
    id                   uuid PRIMARY KEY,
    inventario_id        uuid,
    produto_id           uuid,
    qtd_sistema          numeric,
    custo_medio_sistema  numeric,
    lote                 text,
    localizacao          text,
    contado_em           timestamp,
    contado_por          text,
    created_at           timestamp DEFAULT NOW(),
    diferenca            numeric GENERATED ALWAYS AS (qtd_contada - qtd_sistema) STORED,
    estoque_movimento_id uuid,
    observacoes          text,
    qtd_contada          numeric,
    updated_at           timestamp,
    valor_diferenca      numeric GENERATED ALWAYS AS ((qtd_contada - qtd_sistema) * custo_medio_sistema) STORED
);

CREATE TABLE produto_custos (
    id                uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    empresa_id        uuid,
    produto_id        uuid,
    ultimo_custo      numeric,
    data_ultimo_custo timestamp,
    ativo             boolean DEFAULT TRUE,
    atualizado_em     timestamp,
    custo_medio       numeric,
    custo_padrao      numeric
);

CREATE UNIQUE INDEX idx_estoque_saldos_produto_armazem_lote ON estoque_saldos (produto_id, armazem_id, COALESCE(lote, ''));
CREATE UNIQUE INDEX idx_inventario_item_inventario_produto_lote ON inventario_item (inventario_id, produto_id, COALESCE(lote, ''));
CREATE UNIQUE INDEX idx_produto_custos_empresa_produto ON produto_custos (empresa_id, produto_id);
