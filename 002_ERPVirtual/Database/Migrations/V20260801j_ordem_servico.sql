-- Ordens de serviço, itens, histórico e detalhes de oficina.

CREATE TYPE status_ordem_servico AS ENUM ('aberta', 'em_analise', 'aguardando_aprovacao', 'aprovada', 'em_execucao',
    'aguardando_peca', 'concluida', 'entregue', 'faturada', 'cancelada');
CREATE TYPE prioridade_os AS ENUM ('baixa', 'normal', 'alta', 'urgente');

CREATE TABLE ordens_servico (
    id                               uuid PRIMARY KEY,
    empresa_id                       uuid,
    cliente_id                       uuid,
    tecnico_id                       uuid,
    numero                           integer,
    status                           status_ordem_servico,
    prioridade                       prioridade_os,
    tipo                             text,
    equipamento_tipo                 text,
    equipamento_marca                text,
    equipamento_modelo               text,
    equipamento_serie                text,
    equipamento_cor                  text,
    equipamento_senha                text,
    acessorios                       text,
    defeito_relatado                 text,
    defeito_constatado               text,
    solucao_aplicada                 text,
    valor_servicos                   numeric,
    valor_pecas                      numeric,
    desconto                         numeric,
    valor_total                      numeric,
    data_entrada                     timestamptz,
    data_previsao                    timestamptz,
    data_aprovacao                   timestamptz,
    data_conclusao                   timestamptz,
    data_entrega                     timestamptz,
    data_faturamento                 timestamp,
    garantia_dias                    integer,
    garantia_ate                     timestamp,
    observacoes                      text,
    observacoes_internas             text,
    endereco_atendimento_cep         text,
    endereco_atendimento_logradouro  text,
    endereco_atendimento_numero      text,
    endereco_atendimento_complemento text,
    endereco_atendimento_bairro      text,
    endereco_atendimento_cidade      text,
    endereco_atendimento_uf          text,
    criado_por                       text,
    alterado_por                     text,
    created_at                       timestamptz DEFAULT NOW(),
    updated_at                       timestamptz
);

CREATE TABLE itens_produto_os (
    id                      uuid PRIMARY KEY,
    ordem_servico_id        uuid REFERENCES ordens_servico (id) ON DELETE CASCADE,
    produto_id              uuid,
    sequencia               integer,
    quantidade              numeric,
    valor_unitario          numeric,
    valor_total             numeric,
    movimentacao_estoque_id uuid,
    baixa_estoque           boolean,
    created_at              timestamptz DEFAULT NOW()
);

CREATE TABLE itens_servico_os (
    id               uuid PRIMARY KEY,
    ordem_servico_id uuid REFERENCES ordens_servico (id) ON DELETE CASCADE,
    servico_id       uuid,
    sequencia        integer,
    descricao        text,
    quantidade       numeric,
    valor_unitario   numeric,
    valor_total      numeric,
    created_at       timestamptz DEFAULT NOW()
);

CREATE TABLE historico_os (
    id               uuid PRIMARY KEY,
    ordem_servico_id uuid REFERENCES ordens_servico (id) ON DELETE CASCADE,
    usuario_id       uuid,
    status_anterior  status_ordem_servico,
    status_novo      status_ordem_servico,
    observacao       text,
    created_at       timestamptz DEFAULT NOW()
);

CREATE TABLE checklist_item_oficina (
    id         uuid PRIMARY KEY,
    empresa_id uuid,
    nome       text,
    ordem      integer,
    ativo      boolean,
    created_at timestamp DEFAULT NOW()
);

CREATE TABLE ordem_servico_detalhe_oficina (
    id                   uuid PRIMARY KEY,
    ordem_servico_id     uuid REFERENCES ordens_servico (id) ON DELETE CASCADE,
    placa                text,
    veiculo_marca        text,
    veiculo_modelo       text,
    veiculo_ano          integer,
    veiculo_cor          text,
    km_atual             integer,
    tipo_combustivel     text,
    nivel_combustivel    text,
    checklist_entrada    jsonb,
    foto_entrada_arquivo text,
    foto_saida_arquivo   text,
    created_at           timestamp DEFAULT NOW(),
    updated_at           timestamp
);

CREATE UNIQUE INDEX idx_checklist_item_oficina_empresa_nome ON checklist_item_oficina (empresa_id, LOWER(nome));
CREATE UNIQUE INDEX idx_ordem_servico_detalhe_oficina_os ON ordem_servico_detalhe_oficina (ordem_servico_id);
