-- The tables the master's sync query reads (Updater.Update), in their plainest working form.
CREATE TABLE region (
  id INT PRIMARY KEY,
  name VARCHAR(100),
  abbreviated VARCHAR(2)
);

CREATE TABLE region_zip (
  id INT PRIMARY KEY,
  zip VARCHAR(10)
);

CREATE TABLE listing_type (
  id INT PRIMARY KEY,
  name VARCHAR(100)
);

CREATE TABLE agent (
  id INT PRIMARY KEY,
  original_name VARCHAR(200),
  address VARCHAR(200),
  phone VARCHAR(50),
  phone_office VARCHAR(50),
  phone_fax VARCHAR(50),
  email VARCHAR(200),
  summary TEXT,
  url VARCHAR(200),
  donotdisplay INT,
  comments TEXT,
  image VARCHAR(200),
  points INT
);

CREATE TABLE office (
  id INT PRIMARY KEY,
  original_name VARCHAR(200),
  phone VARCHAR(50),
  phone_fax VARCHAR(50),
  url VARCHAR(200),
  slogan VARCHAR(200),
  address_normalized VARCHAR(200)
);

-- active is an integer: the sync compares it with "1" (MySql.Data reads a TINYINT(1) as a bool).
CREATE TABLE listing (
  id INT PRIMARY KEY,
  updated DATETIME NOT NULL,
  created DATETIME,
  active INT,
  region_state_id INT,
  region_city_id INT,
  region_neighborhood_id INT,
  region_zip_id INT,
  region_id INT,
  listing_type_id INT,
  listing_type_parent_id INT,
  listing_agent_primary_id INT,
  listing_agent_1_id INT,
  listing_office_primary_id INT,
  listing_office_1_id INT,
  mls_id VARCHAR(50),
  address VARCHAR(200),
  county VARCHAR(100),
  subdivision VARCHAR(100),
  school_district VARCHAR(100),
  area VARCHAR(100),
  price DECIMAL(12,2),
  beds INT,
  baths DECIMAL(4,1),
  square_feet INT,
  year_built INT,
  description TEXT,
  KEY (updated)
);
