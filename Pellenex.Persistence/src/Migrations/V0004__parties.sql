-- Customers, loyalty, gift cards, suppliers and purchasing.

CREATE TABLE customers (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    phone text,
    tax_no text,
    email text,
    address text,
    balance numeric,
    credit_limit numeric,
    currency text,
    is_active boolean,
    price_list_id uuid,
    external_code text,
    on_account_allowed boolean,
    erased_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL,
    hq_row_version bigint
);

CREATE TABLE customer_addresses (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    customer_id uuid,
    label text,
    address text,
    note text,
    is_default boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE customer_balance_adjustments (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    customer_id uuid,
    previous_balance numeric,
    new_balance numeric,
    amount numeric,
    reason text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE customer_consents (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    customer_id uuid,
    purpose text,
    granted boolean,
    text_version text,
    source text,
    recorded_by uuid,
    recorded_at_utc timestamp,
    request_id uuid,
    row_version bigint NOT NULL
);

CREATE TABLE customer_payments (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    customer_id uuid,
    amount numeric,
    source text,
    ref_refund_id uuid,
    note text,
    paid_at_utc timestamp,
    method text,
    cash_session_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE campaigns (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    name text,
    kind text,
    value numeric,
    scope text,
    product_id uuid,
    category_id uuid,
    valid_from_utc timestamp,
    valid_to_utc timestamp,
    days_of_week integer,
    start_minute integer,
    end_minute integer,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE loyalty_programs (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    earn_points_per_try numeric,
    redeem_try_per_point numeric,
    min_redeem_points integer,
    max_redeem_ratio numeric,
    expire_months integer,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE loyalty_ledger (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    customer_id uuid,
    entry_type text,
    points integer,
    amount numeric,
    sale_id uuid,
    refund_id uuid,
    campaign_id uuid,
    sale_discount_id uuid,
    reason text,
    request_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE gift_card_batches (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    card_count integer,
    fixed_amount numeric,
    expires_at_utc timestamp,
    design jsonb,
    status text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE gift_cards (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    batch_id uuid,
    number text,
    status text,
    balance numeric,
    expires_at_utc timestamp,
    branch_id uuid,
    activated_at_utc timestamp,
    cancel_reason text,
    cancelled_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON gift_cards (tenant_id, number);

CREATE TABLE gift_card_ledger (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    card_id uuid,
    entry_type text,
    amount numeric,
    balance_after numeric,
    sale_id uuid,
    payment_id uuid,
    refund_id uuid,
    cash_session_id uuid,
    branch_id uuid,
    load_method text,
    reason text,
    request_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE suppliers (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    phone text,
    tax_no text,
    email text,
    address text,
    balance numeric,
    currency text,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL,
    hq_row_version bigint
);

CREATE TABLE supplier_payments (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    supplier_id uuid,
    amount numeric,
    note text,
    paid_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE purchase_invoices (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    supplier_id uuid,
    invoice_no text,
    invoice_date date,
    due_date date,
    is_on_account boolean,
    sub_total numeric,
    tax_total numeric,
    grand_total numeric,
    discount_total numeric,
    tax_inclusive boolean,
    affects_cost boolean,
    note text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE purchase_invoice_items (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    purchase_invoice_id uuid,
    product_id uuid,
    product_name_snapshot text,
    quantity numeric,
    unit_cost numeric,
    tax_rate numeric,
    discount numeric,
    line_total numeric,
    line_number integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
