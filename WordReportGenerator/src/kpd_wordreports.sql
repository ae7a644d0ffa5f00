create table kpd_wordreports (
	oid int identity(1,1) primary key,
	isupdate int,
	sql varchar(max),
	title varchar(max),
	wml varchar(max),
	xmlalias varchar(max),
	xmlfilename varchar(max),
	xmlns varchar(max),
	xsd varchar(max),
	xslt varchar(max)
);
