-- Tables, visits, kitchen, reservations, QR and screens.

CREATE TABLE tables (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    code text,
    name text,
    section text,
    capacity integer,
    is_active boolean,
    pos_x integer,
    pos_y integer,
    width integer,
    height integer,
    branch_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE table_visits (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    table_id uuid,
    sale_id uuid,
    guest_count integer,
    waiter_user_id uuid,
    status text,
    opened_at_utc timestamp,
    opened_by uuid,
    closed_at_utc timestamp,
    closed_by uuid,
    close_reason text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ux_tv_one_open_per_table ON table_visits (table_id) WHERE status = 'Open' AND is_deleted = false;

CREATE TABLE table_visit_tables (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    visit_id uuid,
    table_id uuid,
    is_primary boolean,
    joined_at_utc timestamp,
    left_at_utc timestamp,
    joined_by uuid,
    left_by uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ux_tvt_one_active_per_table ON table_visit_tables (table_id) WHERE left_at_utc IS NULL AND is_deleted = false;

CREATE TABLE table_visit_waiter_assignments (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    visit_id uuid,
    previous_waiter_user_id uuid,
    new_waiter_user_id uuid,
    assigned_by uuid,
    assigned_at_utc timestamp,
    device_id uuid
);

CREATE TABLE table_drafts (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    table_id uuid,
    lines jsonb,
    line_count integer,
    estimated_total numeric,
    version integer,
    updated_by_user_id uuid,
    updated_by_name text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);
CREATE UNIQUE INDEX ON table_drafts (branch_id, table_id);

CREATE TABLE draft_takeovers (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    device_id uuid,
    table_id uuid,
    from_user_id uuid,
    to_user_id uuid,
    local_draft_id text,
    item_count integer,
    reason text,
    approved_by uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON draft_takeovers (tenant_id, device_id, to_user_id, local_draft_id);

CREATE TABLE table_calls (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    table_id uuid,
    visit_id uuid,
    session_id uuid,
    kind text,
    status text,
    created_at_utc timestamp,
    updated_at_utc timestamp,
    is_deleted boolean NOT NULL DEFAULT false,
    acknowledged_at_utc timestamp,
    acknowledged_by uuid,
    acknowledged_by_name text,
    updated_by uuid
);

CREATE TABLE reservations (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    party_size integer,
    starts_at_utc timestamp,
    duration_minutes integer,
    customer_name text,
    customer_phone text,
    note text,
    status text,
    visit_id uuid,
    conflict_acknowledged_by uuid,
    conflict_acknowledged_at_utc timestamp,
    closed_at_utc timestamp,
    pii_erased_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE reservation_tables (
    tenant_id uuid,
    reservation_id uuid,
    table_id uuid,
    PRIMARY KEY (reservation_id, table_id)
);

CREATE TABLE waitlist_entries (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    party_size integer,
    customer_name text,
    customer_phone text,
    note text,
    quoted_wait_minutes integer,
    status text,
    visit_id uuid,
    closed_at_utc timestamp,
    pii_erased_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE kitchen_tickets (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    sale_id uuid,
    table_id uuid,
    number text,
    station text,
    append_request_id uuid,
    course_no integer,
    status text,
    opened_at_utc timestamp,
    closed_at_utc timestamp,
    note text,
    service_type text,
    order_no integer,
    moved_from_ticket_id uuid,
    change_xid xid8,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE kitchen_ticket_items (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    ticket_id uuid,
    sale_item_id uuid,
    product_id uuid,
    product_name_snapshot text,
    quantity numeric,
    note text,
    modifiers_text text,
    status text,
    prepared_at_utc timestamp,
    line_number integer,
    voided_quantity numeric,
    void_reason text,
    voided_at_utc timestamp,
    voided_by uuid,
    seat_no integer,
    started_at_utc timestamp,
    ready_at_utc timestamp,
    picked_up_at_utc timestamp,
    picked_up_by uuid,
    delivered_at_utc timestamp,
    delivered_by uuid,
    change_xid xid8,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE qr_menu_tokens (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    table_id uuid,
    token_hash text,
    label text,
    revoked_at_utc timestamp,
    revoked_by uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE qr_menu_themes (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    preset text,
    accent_color text,
    background_color text,
    font text,
    layout text,
    corners text,
    welcome_text text,
    footer_note text,
    show_menu_version boolean,
    logo_version integer,
    logo bytea,
    logo_content_type text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON qr_menu_themes (tenant_id, branch_id) WHERE is_deleted = false;

CREATE TABLE qr_table_sessions (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    table_id uuid,
    visit_id uuid,
    token_id uuid,
    secret_hash text,
    last_seen_at_utc timestamp,
    expires_at_utc timestamp,
    closed_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE qr_order_requests (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    session_id uuid,
    table_id uuid,
    visit_id uuid,
    request_id uuid,
    lines jsonb,
    payload_hash text,
    status text,
    accept_hold boolean,
    decided_by uuid,
    decided_at_utc timestamp,
    reject_reason text,
    sale_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE kiosk_settings (
    tenant_id uuid PRIMARY KEY,
    enabled boolean,
    welcome_text text,
    idle_seconds integer,
    languages jsonb,
    category_ids jsonb,
    updated_at_utc timestamp,
    updated_by uuid
);

CREATE TABLE web_menu_settings (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    enabled boolean,
    slug text,
    show_prices boolean,
    appearance_mode text,
    appearance_design_id uuid,
    appearance_preset text,
    appearance_accent text,
    appearance_gradient boolean,
    welcome_text text,
    footer_note text,
    guest_orders_enabled boolean,
    guest_calls_enabled boolean,
    last_published_at_utc timestamp,
    last_published_slug text,
    last_published_hash text,
    last_attempt_at_utc timestamp,
    last_status text,
    last_error text,
    logo bytea,
    logo_content_type text,
    logo_version integer DEFAULT 0,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE menu_designs (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    name text,
    kind text,
    document jsonb,
    logo bytea,
    logo_content_type text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE menu_design_assets (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    design_id uuid,
    kind text,
    name text,
    content_type text,
    data bytea,
    size_bytes integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE menu_design_themes (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    theme jsonb,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON menu_design_themes (tenant_id, lower(name)) WHERE is_deleted = false;

CREATE TABLE screen_contents (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    kind text,
    name text,
    status text,
    spec jsonb,
    prompt text,
    design_id uuid,
    content_type text,
    data bytea,
    size_bytes integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE screen_playlist_items (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    content_id uuid,
    target text,
    sort_order integer,
    duration_seconds integer,
    start_date text,
    end_date text,
    start_time text,
    end_time text,
    enabled boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE ai_settings (
    tenant_id uuid PRIMARY KEY,
    provider text,
    model text,
    monthly_cap_usd numeric,
    updated_at_utc timestamp,
    updated_by uuid
);

CREATE TABLE ai_usage (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    at_utc timestamp,
    model text,
    purpose text,
    input_tokens integer,
    output_tokens integer,
    cost_usd numeric,
    ok boolean,
    created_by uuid
);
