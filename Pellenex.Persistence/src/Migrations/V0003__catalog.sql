-- Products, prices, modifiers, recipes and menus.

CREATE TABLE taxes (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    code text,
    rate numeric,
    is_inclusive boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE units (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    code text,
    name text,
    decimals integer,
    allows_fractional boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE categories (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    parent_id uuid,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE product_panels (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE products (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    sku text,
    name text,
    description text,
    manufacturer_code text,
    brand text,
    category_id uuid,
    panel_id uuid,
    unit_id uuid,
    tax_id uuid,
    is_weighted boolean,
    plu_code text,
    is_active boolean,
    is_fixed_price boolean,
    image_version integer,
    last_purchase_price numeric,
    system_kind text,
    consumption_policy text DEFAULT 'Direct',
    fiscal_section_no integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE barcodes (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    product_id uuid,
    code text,
    pack_quantity numeric,
    is_primary boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE price_lists (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    currency text,
    is_default boolean,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE prices (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    product_id uuid,
    price_list_id uuid,
    amount numeric,
    currency text,
    valid_from_utc timestamp,
    valid_to_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE product_availability (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    product_id uuid,
    is_unavailable boolean,
    unavailable_until_utc timestamp,
    reason text,
    set_by uuid,
    set_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE branch_price_overrides (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    product_id uuid,
    modifier_option_id uuid,
    price numeric,
    valid_from_utc timestamp,
    valid_to_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE branch_product_availability (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    product_id uuid,
    is_closed boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE modifier_groups (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    min_select integer,
    max_select integer,
    is_portion boolean,
    price_is_percent boolean,
    is_active boolean,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE modifier_options (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    group_id uuid,
    name text,
    price_delta numeric,
    is_default boolean,
    is_active boolean,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE product_modifier_groups (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    product_id uuid,
    group_id uuid,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE combo_groups (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    product_id uuid,
    name text,
    min_select integer,
    max_select integer,
    sort_order integer,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE combo_options (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    group_id uuid,
    product_id uuid,
    extra_price numeric,
    is_default boolean,
    sort_order integer,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE timed_price_rules (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    days_mask integer,
    start_minute integer,
    end_minute integer,
    product_id uuid,
    category_id uuid,
    price_list_id uuid,
    discount_percent numeric,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE catalog_translations (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    entity_type text,
    entity_id uuid,
    language text,
    name text,
    description text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE product_food_info (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    product_id uuid,
    contains text,
    traces text,
    tags text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE recipes (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    product_id uuid,
    version integer,
    is_active boolean,
    yield_quantity numeric,
    note text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE recipe_lines (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    recipe_id uuid,
    ingredient_product_id uuid,
    quantity numeric,
    unit_id uuid,
    conversion_factor numeric,
    waste_percent numeric,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE modifier_option_recipe_lines (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    modifier_option_id uuid,
    ingredient_product_id uuid,
    quantity numeric,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE reference_products (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    barcode text,
    name text,
    brand text,
    category_hint text,
    quantity text,
    has_image boolean,
    source text,
    popularity integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE reference_catalog_meta (
    id integer PRIMARY KEY,
    version text,
    item_count integer,
    applied_at_utc timestamp
);

CREATE TABLE menu_language_settings (
    tenant_id uuid PRIMARY KEY,
    languages text,
    updated_at_utc timestamp,
    updated_by uuid
);

CREATE TABLE menu_publications (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    version integer,
    published_at_utc timestamp,
    published_by uuid,
    note text,
    content_hash text,
    content jsonb,
    is_hq boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
