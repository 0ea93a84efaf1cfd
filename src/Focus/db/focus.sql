-- Focus framework schema for MariaDB (run with lower-case-table-names=1): the plainest tables with
-- the columns the code names. Business tables of vouchers are made by their users (and the tests).
create table pb_operator (
  id varchar(200) not null,
  copercode varchar(200),
  copername varchar(200),
  cOperPwd varchar(200),
  cdepcode varchar(200),
  ccorpcode varchar(200),
  cmobile varchar(200),
  cemail varchar(200),
  cadcode varchar(200),
  bislock varchar(200),
  bisout varchar(200),
  bloginpwd varchar(200),
  dchangedate varchar(200),
  cjwtpwd varchar(200),
  copenid varchar(200),
  cdeviceid varchar(200),
  cdevlogo varchar(200),
  primary key (id)
);
create table bs_blacktoken (
  id varchar(200) not null,
  copercode varchar(200),
  ctoken text,
  cflag varchar(200),
  ddate varchar(200),
  primary key (id)
);
create table bs_computedefc (
  id varchar(200) not null,
  bs_computedefc_id varchar(200),
  cfieldname varchar(200),
  cscript text,
  primary key (id)
);
create table bs_computedefm (
  id varchar(200) not null,
  ccompcode varchar(200),
  csql text,
  cconncode varchar(200),
  ctablename varchar(200),
  ctablekey varchar(200),
  ckeyrule varchar(200),
  cthreadfield varchar(200),
  cbeforesql text,
  caftersql text,
  primary key (id)
);
create table bs_computedefpara (
  id varchar(200) not null,
  bs_computedefpara_id varchar(200),
  cparaname varchar(200),
  primary key (id)
);
create table bs_connection (
  id varchar(200) not null,
  cconncode varchar(200),
  cconnstr text,
  cdbtype varchar(200),
  cdscode varchar(200),
  primary key (id)
);
create table bs_flowdata (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cflowdata text,
  cflowdata1 text,
  primary key (id)
);
create table bs_invoice (
  id varchar(200) not null,
  cinvoice_daima varchar(200),
  cinvoice_haoma varchar(200),
  primary key (id)
);
create table bs_loginuser (
  id varchar(200) not null,
  cusercode varchar(200),
  csessionid varchar(200),
  ddate varchar(200),
  cip varchar(200),
  primary key (id)
);
create table bs_mailaccount (
  id varchar(200) not null,
  copercode varchar(200),
  cemail varchar(200),
  primary key (id)
);
create table bs_objtag (
  id varchar(200) not null,
  ctarget varchar(200),
  ckeyid varchar(200),
  ctagcode varchar(200),
  primary key (id)
);
create table bs_plugin (
  id varchar(200) not null,
  ccode varchar(200),
  cplugintype varchar(200),
  cprodtype varchar(200),
  cprodname varchar(200),
  cdllname varchar(200),
  cclassname varchar(200),
  cdsid varchar(200),
  cweburl varchar(200),
  cmethod varchar(200),
  cwsurl varchar(200),
  cwsmethod varchar(200),
  ceaicode varchar(200),
  u8transtype varchar(200),
  cbeforeprod varchar(200),
  cafterprod varchar(200),
  cafterprod1 varchar(200),
  cafterscript text,
  ck3_acctid varchar(200),
  ck3_appid varchar(200),
  ck3_appsec varchar(200),
  ck3_username varchar(200),
  ck3_serverurl varchar(200),
  ck3_type varchar(200),
  ck3formid varchar(200),
  primary key (id)
);
create table bs_pluginds (
  id varchar(200) not null,
  cconncode varchar(200),
  cdscode varchar(200),
  primary key (id)
);
create table bs_plugindsdata (
  id varchar(200) not null,
  cdsid varchar(200),
  cdsdatacode varchar(200),
  ccmdtype varchar(200),
  csql text,
  cprocedure text,
  ckeyparaname varchar(200),
  bmain varchar(200),
  primary key (id)
);
create table bs_pluginpara (
  id varchar(200) not null,
  bs_pluginpara_id varchar(200),
  cparaname varchar(200),
  cparavalue text,
  bscript varchar(200),
  cvalscript text,
  isortno int,
  primary key (id)
);
create table bs_syspara (
  id varchar(200) not null,
  chosturl varchar(200),
  csmsurl varchar(200),
  csmsuser varchar(200),
  csmspwd varchar(200),
  csmstype varchar(200),
  bpwdcheck varchar(200),
  ipwdcount int,
  bloginpwd varchar(200),
  primary key (id)
);
create table bs_tagdata (
  id varchar(200) not null,
  ctagccode varchar(200),
  primary key (id)
);
create table bs_usertmp (
  id int not null auto_increment,
  ccontent text,
  primary key (id)
);
create table bs_volog (
  id varchar(200) not null,
  copercode varchar(200),
  ctype varchar(200),
  cvoucherid varchar(200),
  ddate varchar(200),
  cmemo text,
  cformid varchar(200),
  cvoucherno varchar(200),
  primary key (id)
);
create table bs_voucherplugin (
  id varchar(200) not null,
  cvoucherno varchar(200),
  ctype varchar(200),
  primary key (id)
);
create table bs_voucherpluginc (
  id varchar(200) not null,
  bs_voucherpluginc_id varchar(200),
  cplugincode varchar(200),
  isortno int,
  primary key (id)
);
create table bs_vouchfiles (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cvoucherid varchar(200),
  cfileid varchar(200),
  cfilename varchar(200),
  ctitle varchar(200),
  cclass varchar(200),
  ddate varchar(200),
  btmp varchar(20),
  cfolder varchar(200),
  primary key (id)
);
create table bs_whitetoken (
  id varchar(200) not null,
  copercode varchar(200),
  ctoken text,
  cflag varchar(200),
  ddate varchar(200),
  primary key (id)
);
create table fx_formuladefc (
  fx_formuladefc_autoid int not null,
  fx_formuladefc_id varchar(200),
  cdsfield varchar(200),
  primary key (fx_formuladefc_autoid)
);
create table fx_formuladefm (
  id varchar(200) not null,
  cfxcode varchar(200),
  ccmdtype varchar(200),
  cusersql text,
  primary key (id)
);
create table oa_corp (
  id varchar(200) not null,
  ccorpcode varchar(200),
  primary key (id)
);
create table oa_department (
  id varchar(200) not null,
  cdepcode varchar(200),
  primary key (id)
);
create table oa_mailcontact (
  id varchar(200) not null,
  copercode varchar(200),
  primary key (id)
);
create table oa_mailfiles (
  id char(36) not null,
  cmailid varchar(200),
  cfilename varchar(200),
  cfiledata longblob,
  dreatedatetime varchar(200),
  primary key (id)
);
create table oa_mailtemplate (
  id varchar(200) not null,
  copercode varchar(200),
  buse varchar(200),
  primary key (id)
);
create table oa_mymail (
  id varchar(200) not null,
  copercode varchar(200),
  title varchar(200),
  content text,
  mailto text,
  mailcc text,
  attachment text,
  bsent varchar(200),
  bdel varchar(200),
  ddate varchar(200),
  primary key (id)
);
create table oa_myrecmail (
  id varchar(200) not null,
  copercode varchar(200),
  ctitle varchar(200),
  ccontent text,
  cfrom varchar(200),
  cto text,
  ccc text,
  cemail varchar(200),
  cattachment text,
  binnermail varchar(200),
  bread varchar(200),
  bdel varchar(200),
  ddate varchar(200),
  primary key (id)
);
create table pb_logdetail (
  id int not null auto_increment,
  clogid varchar(200),
  cvoucherno varchar(200),
  cvocherid varchar(200),
  cvochercid varchar(200),
  cautoid varchar(200),
  cstate varchar(200),
  cdatafield varchar(200),
  coldvalue text,
  cnewvalue text,
  copername varchar(200),
  ddate varchar(200),
  primary key (id)
);
create table oa_groupuser (
  oa_groupuser_id varchar(200),
  cusercode varchar(200)
);
create table oa_usergroup (
  cgroupcode varchar(200) not null,
  bpublic varchar(20),
  bloginmobile varchar(20),
  primary key (cgroupcode)
);
create table bs_innerip (
  cip varchar(200)
);
create table bs_smssend (
  guid varchar(64) not null,
  cmobile varchar(200),
  cmsg text,
  bsend varchar(20),
  cresult text,
  primary key (guid)
);
insert into bs_syspara (id, chosturl, csmsurl, csmsuser, csmspwd, csmstype, bpwdcheck, ipwdcount, bloginpwd)
values ('1', 'http://127.0.0.1:5000', 'http://127.0.0.1:5099/MWGate/wmgw.asmx', 'focus', 'focus', '', '0', 5, 'false');
-- vouchers: the definition tables DataCache and VoucherSave read (models, items, numbering, rules)
create table bs_compnent (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cinterfacename varchar(200),
  cassembly varchar(200),
  cclassname varchar(200),
  isort int,
  binuse varchar(20),
  primary key (id)
);
create table bs_filter (
  id varchar(200) not null,
  cvoucherno varchar(200),
  irow int,
  icol int,
  primary key (id)
);
create table bs_fileset (
  id varchar(200) not null,
  primary key (id)
);
create table bs_toolbar (
  id varchar(200) not null,
  cvoucherno varchar(200),
  ctype varchar(20),
  iposition int,
  primary key (id)
);
create table bs_listcommonfilter (
  id varchar(200) not null,
  clistcode varchar(200),
  isort int,
  primary key (id)
);
create table bs_refer (
  id varchar(200) not null,
  crefertype varchar(200),
  primary key (id)
);
create table bs_referitem (
  id varchar(200) not null,
  crefertype varchar(200),
  irow int,
  primary key (id)
);
create table bs_voucheraction (
  id varchar(200) not null,
  cvoucherno varchar(200),
  csortno varchar(200),
  primary key (id)
);
create table bs_dataauthbase (
  id varchar(200) not null,
  ccode varchar(200),
  cauthtable varchar(200),
  cauthtype varchar(200),
  primary key (id)
);
create table bs_dataauthdefinec (
  id varchar(200) not null,
  cbasecode varchar(200),
  cobjectcode varchar(200),
  cdatafield varchar(200),
  primary key (id)
);
create table bs_dataauthm (
  id varchar(200) not null,
  ctablename varchar(200),
  cdatafield varchar(200),
  copercode varchar(200),
  cgroupcode varchar(200),
  primary key (id)
);
create table bs_dataauthc (
  id varchar(200),
  cdatacode varchar(200)
);
create table bs_voucheritems (
  bs_voucheritems_autoid varchar(200) not null,
  cvoucherno varchar(200),
  bhead varchar(20),
  ctabtext varchar(200),
  bbotome varchar(20),
  irow int,
  icol int,
  icolspan int,
  irowspan int,
  description varchar(200),
  descriptionen varchar(200),
  cdatafield varchar(200),
  calign varchar(20),
  cscript text,
  datatype varchar(20),
  bvisible varchar(20),
  ilength int,
  idigits int,
  primary key (bs_voucheritems_autoid)
);
create table bs_voucherlabel (
  id varchar(200) not null,
  cvoucherno varchar(200),
  ctabtext varchar(200),
  irow int,
  icol int,
  icolspan int,
  irowspan int,
  cdescription varchar(200),
  cdescriptionen varchar(200),
  cdatafield varchar(200),
  calign varchar(20),
  cscript text,
  cxtype varchar(20),
  bvisible varchar(20),
  ilength int,
  primary key (id)
);
create table bs_extend (
  id varchar(200) not null,
  ccode varchar(200),
  primary key (id)
);
create table bs_extends (
  id varchar(200) not null,
  bs_extends_id varchar(200),
  iorder int,
  primary key (id)
);
create table bs_voucher (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cmodalcode varchar(200),
  primary key (id)
);
create table bs_module (
  id varchar(200) not null,
  cclasscode varchar(200),
  primary key (id)
);
create table bs_vomodelm (
  id varchar(200) not null,
  ccode varchar(200),
  ctitle varchar(200),
  cmoduleid varchar(200),
  blogdetail varchar(20),
  bvirtualdel varchar(20),
  cbeforesave varchar(200),
  caftersave varchar(200),
  cbeforedel varchar(200),
  cafterdel varchar(200),
  primary key (id)
);
create table bs_vomodelc (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cfieldname varchar(200),
  cdescription varchar(200),
  ctablename varchar(200),
  ctabtext varchar(200),
  bhead varchar(20),
  bnull varchar(20),
  bkeyfield varchar(20),
  cdbtype varchar(20),
  idigital int,
  primary key (id)
);
create table bs_vomodeltab (
  id varchar(200) not null,
  cmodelcode varchar(200),
  ctablename varchar(200),
  ctabtitle varchar(200),
  bmain varchar(20),
  bempty varchar(20),
  primary key (id)
);
create table bs_backwrite (
  id varchar(200) not null,
  cmodelcode varchar(200),
  ctablename varchar(200),
  primary key (id)
);
create table bs_backwritec (
  id varchar(200) not null,
  bs_backwritec_id varchar(200),
  cmodelfield varchar(200),
  cbackfield varchar(200),
  primary key (id)
);
create table bs_backwritec1 (
  id varchar(200) not null,
  bs_backwritec1_id varchar(200),
  csumfield varchar(200),
  csumtype varchar(20),
  cfield varchar(200),
  primary key (id)
);
create table bs_webapi (
  id varchar(200) not null,
  bsysdel varchar(20),
  cinpara text,
  ccommand text,
  csourcecode varchar(200),
  capitype varchar(200),
  ctitle varchar(200),
  crettmp text,
  cpath varchar(200),
  bstop varchar(20),
  cmethod varchar(200),
  csourcename varchar(200),
  bauth varchar(20),
  cdscode varchar(200),
  primary key (id)
);
create table bs_precision (
  id varchar(200) not null,
  primary key (id)
);
create table bs_publicfun (
  id varchar(200) not null,
  primary key (id)
);
create table bs_contextmenu (
  id varchar(200) not null,
  clistcode varchar(200),
  iposition int,
  primary key (id)
);
create table bs_list (
  id varchar(200) not null,
  clistcode varchar(200),
  primary key (id)
);
create table bs_listitem (
  id varchar(200) not null,
  clistcode varchar(200),
  iposition int,
  primary key (id)
);
create table bs_userfilter (
  id varchar(200) not null,
  cvoucherno varchar(200),
  primary key (id)
);
create table bs_jsondef (
  id varchar(200) not null,
  primary key (id)
);
create table bs_datacollection (
  id varchar(200) not null,
  formid varchar(200),
  primary key (id)
);
create table bs_formpart (
  id varchar(200) not null,
  ctitle varchar(200),
  cpartcode varchar(200),
  cfilename varchar(200),
  cquery text,
  cdscode varchar(200),
  primary key (id)
);
create table bs_form (
  id varchar(200) not null,
  primary key (id)
);
create table oa_operdep (
  id varchar(200) not null,
  oa_operdep_id varchar(200),
  primary key (id)
);
create table bs_rightbar (
  id varchar(200) not null,
  cvoucherno varchar(200),
  iposition int,
  primary key (id)
);
create table bs_vouchtypem (
  id varchar(200) not null,
  ccode varchar(200),
  bautocode varchar(20),
  cprechar varchar(200),
  iflowlen int,
  ccodestruct varchar(200),
  primary key (id)
);
create table bs_vouchtypec (
  id varchar(200) not null,
  bs_vouchtypec_id varchar(200),
  cdatafield varchar(200),
  ilength int,
  primary key (id)
);
create table pb_flow (
  id int not null auto_increment,
  cvoucherno varchar(200),
  cprecode varchar(200),
  iflow int,
  primary key (id)
);
create table bs_checktable (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cmaintable varchar(200),
  cmainfield varchar(200),
  ctablename varchar(200),
  crelation varchar(200),
  ckey varchar(200),
  cmessage text,
  primary key (id)
);
create table bs_flow (
  id varchar(200) not null,
  cvoucherno varchar(200),
  ctemplate text,
  primary key (id)
);
create table bs_flowinstance (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cvoucherid varchar(200),
  cversion varchar(200),
  primary key (id)
);
create table bs_flowdetail (
  id varchar(200) not null,
  cversion varchar(200),
  primary key (id)
);
create table bs_flowinstancecomp (
  id varchar(200) not null,
  cvoucherno varchar(200),
  cvoucherid varchar(200),
  cversion varchar(200),
  primary key (id)
);
create table bs_flowdetailcomp (
  id varchar(200) not null,
  cversion varchar(200),
  primary key (id)
);
create table bs_recycle (
  id varchar(200) not null,
  cvoucherno varchar(200),
  ctitle varchar(200),
  cvoucherid varchar(200),
  cdeloper varchar(200),
  cdelopername varchar(200),
  ddeldate varchar(200),
  cdes text,
  primary key (id)
);
-- formulas and plugins
create table bs_interfacem (
  id varchar(200) not null,
  ccode varchar(200),
  csysid varchar(200),
  cvocode varchar(200),
  csql text,
  cmainkey varchar(200),
  cbodysql text,
  coutkey varchar(200),
  cheadpath varchar(200),
  cbodypath varchar(200),
  cu8ip varchar(200),
  primary key (id)
);
create table bs_interfacepara (
  id varchar(200) not null,
  bs_interfacepara_id varchar(200),
  primary key (id)
);
create table bs_interfacec (
  id varchar(200) not null,
  bs_interfacec_id varchar(200),
  bhead varchar(20),
  cdatafield varchar(200),
  ctodatafield varchar(200),
  primary key (id)
);
create table bs_ufinterface (
  id varchar(200) not null,
  cvocode varchar(200),
  ctemplate text,
  primary key (id)
);
create table bs_votranslog (
  id varchar(200) not null,
  ctaskcode varchar(200),
  ckey varchar(200),
  cufcode varchar(200),
  primary key (id)
);
create table bs_pzinterface (
  id varchar(200) not null,
  ccode varchar(200),
  csysid varchar(200),
  csql text,
  cmainkey varchar(200),
  cu8ip varchar(200),
  cvotypefield varchar(200),
  cyearfield varchar(200),
  cperiodfield varchar(200),
  cdatefield varchar(200),
  centerfield varchar(200),
  primary key (id)
);
create table bs_pzinterface1 (
  id varchar(200) not null,
  bs_pzinterface1_id varchar(200),
  cfromfz varchar(200),
  ctofz varchar(200),
  primary key (id)
);
create table bs_pzinterface2 (
  id varchar(200) not null,
  bs_pzinterface2_id varchar(200),
  cfrommx varchar(200),
  ctomx varchar(200),
  primary key (id)
);
create table bs_pzinterface3 (
  id varchar(200) not null,
  bs_pzinterface3_id varchar(200),
  cfromxj varchar(200),
  ctoxj varchar(200),
  primary key (id)
);
create table bs_pztranslog (
  id varchar(200) not null,
  ctaskcode varchar(200),
  ckey varchar(200),
  cpzno varchar(200),
  csign varchar(200),
  iyear varchar(200),
  iperiod varchar(200),
  primary key (id)
);
create table pb_log (
  id int not null auto_increment,
  copercode varchar(200),
  cmessage text,
  ddate datetime,
  primary key (id)
);
