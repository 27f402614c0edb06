-- The sample database that the SQL Server stand-in serves: a table with an identity column and
-- nullable and not-null columns, a view, a procedure and a function.
CREATE TABLE customers (
    id integer GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    name varchar(100) NOT NULL,
    email text NULL,
    active boolean NOT NULL DEFAULT true
);
INSERT INTO customers (name, email, active) VALUES
    ('Ada Lovelace', 'ada@example.com', true),
    ('Charles Babbage', NULL, true),
    ('Grace Hopper', 'grace@example.com', false);

CREATE VIEW active_customers AS SELECT id, name FROM customers WHERE active;

CREATE PROCEDURE deactivate_customer(customer_id integer) LANGUAGE sql
AS $$ UPDATE customers SET active = false WHERE id = customer_id $$;

CREATE FUNCTION customer_count() RETURNS integer LANGUAGE sql
AS $$ SELECT count(*)::integer FROM customers $$;
