/*
 * Holds JavaScript source, as C# strings, to run inside a WebView that shows the server's HTML
 * pages. Some scripts read values from the current page's forms, plus the content of the
 * csrf-token meta tag. They end by calling their own function, so the returned object or null is
 * the value of the whole script. Others change the page: they show a success banner, clear open
 * modals and reload, or replace form submit handlers so that the fields go as JSON to
 * window.webkit.messageHandlers.native instead of a normal post. Only the sensor script is built
 * per call; the rest are fixed fields.
 */
using System;

namespace AlnoVio.Cross.Shared
{
    public static class WebViewScripts
    {
        /// <summary>
        /// Builds the sensor-pause read script for one sensor. sensorNumber is pasted into the
        /// JavaScript unquoted, so it must be valid there as an expression such as digits. For 12
        /// the script contains 'sensor_pause_until_' + 12, which JavaScript turns into the id
        /// sensor_pause_until_12. commit and utf8 come from the first element with that name
        /// anywhere in the page, and any missing element gives null.
        /// </summary>
        public static string BUILD_SENSOR_UPDATE(string sensorNumber)
        {
            // csrf_token stays undefined, not null, when no meta tag named csrf-token exists,
            // unlike the other fields.
            return @"function getSensorPause() {
							var commit = document.getElementsByName('commit') != null && document.getElementsByName('commit').length > 0 ? document.getElementsByName('commit')[0].value : null;
							var utf8 = document.getElementsByName('utf8') != null && document.getElementsByName('utf8').length > 0 ? document.getElementsByName('utf8')[0].value : null;
							var sensor_pause_until_number = 'sensor_pause_until_' + " + sensorNumber + @";
							var pause = document.getElementById(sensor_pause_until_number) != null ? document.getElementById(sensor_pause_until_number).value : null;
							var csrf_token;
							var metas = document.getElementsByTagName('meta');
							for (var i = 0; i < metas.length; i++) {
								if (metas[i].getAttribute('name') === 'csrf-token') {
									csrf_token = metas[i].getAttribute('content');
									break;
								}
							}
							var result = {
								commit,
								utf8,
								pause,
								csrf_token,
							};
							return result;
						}; getSensorPause(); ";
        }

        /// <summary>
        /// Shows a dismissable 'Alert Resolved' banner. If an element with id flashes already
        /// exists, it is only made visible again, so repeated runs reuse one banner. Otherwise a
        /// new flashes div is inserted before the first MAIN element and filled with the markup.
        /// The doubled quotes in this verbatim string become single double-quote characters in the
        /// JavaScript. closeCASuccess is declared at the top level so the banner's inline onclick
        /// can find it, and it hides the banner rather than removing it.
        /// </summary>
        public static string TRIGGER_ALERT_STATUS = @" function setCASuccess() {
     var fdCurrent = document.getElementById('flashes');
     if (fdCurrent) {
	         fdCurrent.style.display = 'block';
	         return;
     }
     var mainDiv = document.getElementsByTagName('MAIN');
     if (mainDiv) {
         var flashes = document.createElement('div');
         flashes.setAttribute('id', 'flashes');
         flashes.classList.add('flashes');
         var flashesData = ""<div class='flash-success'> <div class='flash-content'><div class='flash-message'>Alert Resolved</div><div class='flash-close' onclick='closeCASuccess();' data-action='flash-close'><svg xmlns='http://www.w3.org/2000/svg' width='15' height='13'><path d='M6.5 4.836L2.616.952a1.002 1.002 0 0 0-1.42-.005 1.001 1.001 0 0 0 .006 1.42L5.086 6.25l-3.884 3.884a1.002 1.002 0 0 0-.005 1.42 1.001 1.001 0 0 0 1.42-.006L6.5 7.664l3.884 3.884a1.002 1.002 0 0 0 1.42.005 1.001 1.001 0 0 0-.006-1.42L7.914 6.25l3.884-3.884a1.002 1.002 0 0 0 .005-1.42 1.001 1.001 0 0 0-1.42.006L6.5 4.836z'></path></svg></div></div></div>"";
         mainDiv[0].parentNode.insertBefore(flashes, mainDiv[0]);
	    flashes.innerHTML = flashesData;
     }
}; setCASuccess(); 
 function closeCASuccess() {
     document.getElementById('flashes').style.display = 'none';
 }; ";


        /// <summary>
        /// Reads the form inside the first open modal div, one whose data-modal-open is 'true' and
        /// that has a data-modal-id. The modal id is the text after the last '-', so
        /// 'alert-modal-42' gives 42 and the form looked up is edit_alert_42. The result holds id,
        /// csrf_token, checkboxes as '1' or '0', named hidden inputs and trimmed textarea values;
        /// other input types and selects are left out. Keys follow element names in document order,
        /// so a hidden input followed by a same-named checkbox ends with the checkbox's value. No
        /// open modal or no matching form returns null.
        /// </summary>
        public static string TRIGGER_ALERT_CAPTURE = @" function getCAData() {
	var divs = document.getElementsByTagName('div');
    var csrf_token;
     var metas = document.getElementsByTagName('meta');
     for (var i = 0; i < metas.length; i++) {
	        if (metas[i].getAttribute('name') === 'csrf-token') {
		        csrf_token = metas[i].getAttribute('content');
		        break;
	        }
     }
	for(var i = 0; i < divs.length; i++){
	   var cname = divs[i].getAttribute('data-modal-open');
	   if (cname != null && (cname === 'true' || cname === true)) {
			var str = divs[i].getAttribute('data-modal-id');
			var idm;
			if (str != null && str.length > 0) {
				idm = str.substring(str.lastIndexOf('-') + 1, str.length);
			}
			if (idm != null) {
				var eval = 'edit_alert_' + idm;
				var formData = document.getElementById(eval);
				if (formData == null) {
					return null;
				}
				var formX = formData;
				if (formX == null) {
					return null;
				}
				var felements = formX.elements;
                var result = new Object();
                result['id'] = idm;
                result['csrf_token'] = csrf_token;
				for (var k = 0; k < felements.length; k++) { 
                	var tm = felements[k];
                    var eep = tm.name;
					    if (tm.nodeName === 'INPUT') {
						    if (tm.type === 'checkbox') {
							    result[eep] = tm.checked ? '1' : '0';
						    } else if (tm.type === 'hidden') {
							    if (eep == null) {
								    continue;
							    }
                              result[eep] = tm.value;
						    }
					    } else if (tm.nodeName === 'TEXTAREA') {
                         result[eep] = tm.value.trim();
                    }
				}
				return result;
			}
		}
	}
	return null;
}; getCAData(); ";

        /// <summary>
        /// Reads the single-location report form without submitting it. Most fields come from the
        /// first element with the given name anywhere in the page. location_group_id and the report
        /// date come by id, the date from filter-start-date. Both the form's authenticity_token and
        /// the meta csrf-token are returned: the first is null when absent, the second undefined.
        /// </summary>
        public static string REPORT_LOCATION_JS = @" function getReportLocationFormData() { 
  var authenticity_token = (document.getElementsByName('authenticity_token') != null && document.getElementsByName('authenticity_token').length > 0) ? document.getElementsByName('authenticity_token')[0].value : null;
  var commit = (document.getElementsByName('commit') != null && document.getElementsByName('commit').length > 0) ? document.getElementsByName('commit')[0].value : null; 
  var location_group_id = document.getElementById('location_group_id') != null ? document.getElementById('location_group_id').value : null;
  var report_date = document.getElementById('filter-start-date') != null ? document.getElementById('filter-start-date').value : null; 
  var report_locale = (document.getElementsByName('report_locale') != null && document.getElementsByName('report_locale').length > 0) ? document.getElementsByName('report_locale')[0].value : null;
  var setting_id_for_report_name = (document.getElementsByName('setting_id_for_report_name') != null && document.getElementsByName('setting_id_for_report_name').length > 0) ? document.getElementsByName('setting_id_for_report_name')[0].value : null;
  var temperature_unit = (document.getElementsByName('temperature_unit') != null && document.getElementsByName('temperature_unit').length > 0) ? document.getElementsByName('temperature_unit')[0].value : null;
  var utf8 = (document.getElementsByName('utf8') != null && document.getElementsByName('utf8').length > 0) ? document.getElementsByName('utf8')[0].value : null;
  var csrf_token; 
  var metas = document.getElementsByTagName('meta'); 
  for (var i = 0; i < metas.length; i++) {
	if (metas[i].getAttribute('name') === 'csrf-token') {
		csrf_token = metas[i].getAttribute('content');
		break;
	  }
  } 
  var result = {
	authenticity_token,
	commit,
	location_group_id,
	report_date,
	report_locale,
	setting_id_for_report_name,
	temperature_unit,
	utf8,
	csrf_token, 
  };
  return result;
}; getReportLocationFormData(); ";

        /// <summary>
        /// Sets data-modal-open on every div whose value is 'true'; setAttribute stores false as
        /// the string 'false'. After the loop has visited every div, it reloads the current page.
        /// </summary>
        public static string CLOSE_OPEN_MODALS = @" function closeOpenModal() {
	var divs = document.getElementsByTagName('div'); 
	for(var i = 0; i < divs.length; i++){
	   var cname = divs[i].getAttribute('data-modal-open'); 
	   if (cname != null && (cname === 'true' || cname === true)) {
			divs[i].setAttribute('data-modal-open', false);
	   }
	}  
  location.reload();
}; closeOpenModal();";

        /// <summary>
        /// Walks every node under document.body depth-first and replaces onsubmit on each FORM
        /// whose id contains edit_sensor. The sensor id is the text after the last '_' in the form
        /// id, so edit_sensor_17 reads the pause value from sensor_pause_until_17. On submit, the
        /// handler collects the same fields as BUILD_SENSOR_UPDATE plus post_url, the form's
        /// action. It posts them as a JSON string to the native message handler and returns false,
        /// so the WebView does not submit the form itself. Forms added to the page after this
        /// script runs get no handler.
        /// </summary>
        public static string TRIGGER_ALERT_EVENTS = @" function allDescendants (node) {    
	for (var i = 0; i < node.childNodes.length; i++) {    
	  var child = node.childNodes[i];    
	  allDescendants(child);    
	  if (child.id) {    
		const cid = child.id;    
		if (cid.includes('edit_sensor') && child.nodeName == 'FORM') {    
			var form = document.getElementById(cid);    
			const m = cid.lastIndexOf('_');    
			const sensorId = cid.substring(m + 1, cid.length);    
			const url = child.action;    
			form.onsubmit = function () {    
				var commit = document.getElementsByName('commit') != null && document.getElementsByName('commit').length > 0 ? document.getElementsByName('commit')[0].value : null;     
				var utf8 = document.getElementsByName('utf8') != null && document.getElementsByName('utf8').length > 0 ? document.getElementsByName('utf8')[0].value : null;     
				var sensor_pause_until_number = 'sensor_pause_until_' + sensorId;    
				var pause = document.getElementById(sensor_pause_until_number) != null ? document.getElementById(sensor_pause_until_number).value : null;     
				var csrf_token;     
				var metas = document.getElementsByTagName('meta');     
				for (var i = 0; i < metas.length; i++) {      
				if (metas[i].getAttribute('name') === 'csrf-token') {     
						csrf_token = metas[i].getAttribute('content');      
						break;      
					  }      
				 }      
				 var result = {      
					post_url: url,    
					commit,      
					utf8,      
					pause,      
					csrf_token,      
				};    
	            window.webkit.messageHandlers.native.postMessage(JSON.stringify(result));    
				return false;    
			};    
		}	     
	  }    
	}    
}; allDescendants(document.body); ";

        /// <summary>
        /// Walks every node under document.body and hooks each FORM whose action ends with
        /// request_single_location_report_now. Nodes without an action property give undefined, and
        /// undefined != null is false, so they are skipped. The submit handler gathers the same
        /// fields as REPORT_LOCATION_JS and adds post_url set to the form's action. It then posts
        /// the JSON string to the native message handler and returns false to stop the normal
        /// submission.
        /// </summary>
        public static string TRIGGER_REPORT = @" function getReportForm (node) {    
	for (var i = 0; i < node.childNodes.length; i++) {    
		  	var child = node.childNodes[i];    
		getReportForm(child);    
		const action = child.action;    
		  	
		if (action != null && action.endsWith('request_single_location_report_now') && child.nodeName === 'FORM') {    
			child.onsubmit = function () {    
				 var authenticity_token = (document.getElementsByName('authenticity_token') != null && document.getElementsByName('authenticity_token').length > 0) ? document.getElementsByName('authenticity_token')[0].value : null;     
				 var commit = (document.getElementsByName('commit') != null && document.getElementsByName('commit').length > 0) ? document.getElementsByName('commit')[0].value : null;      
				 var location_group_id = document.getElementById('location_group_id') != null ? document.getElementById('location_group_id').value : null;     
				 var report_date = document.getElementById('filter-start-date') != null ? document.getElementById('filter-start-date').value : null;      
				 var report_locale = (document.getElementsByName('report_locale') != null && document.getElementsByName('report_locale').length > 0) ? document.getElementsByName('report_locale')[0].value : null;     
				 var setting_id_for_report_name = (document.getElementsByName('setting_id_for_report_name') != null && document.getElementsByName('setting_id_for_report_name').length > 0) ? document.getElementsByName('setting_id_for_report_name')[0].value : null;     
				 var temperature_unit = (document.getElementsByName('temperature_unit') != null && document.getElementsByName('temperature_unit').length > 0) ? document.getElementsByName('temperature_unit')[0].value : null;     
				 var utf8 = (document.getElementsByName('utf8') != null && document.getElementsByName('utf8').length > 0) ? document.getElementsByName('utf8')[0].value : null;     
				 var csrf_token;      
				 var metas = document.getElementsByTagName('meta');      
				 for (var i = 0; i < metas.length; i++) {      
					if (metas[i].getAttribute('name') === 'csrf-token') {      
						csrf_token = metas[i].getAttribute('content');      
						break;      
					  }      
				 }      
				 var result = {      
					post_url: action,     
					authenticity_token,      
					commit,      
					location_group_id,      
					report_date,      
					report_locale,      
					setting_id_for_report_name,      
					temperature_unit,      
					utf8,      
					csrf_token,      
				 };     
	            window.webkit.messageHandlers.native.postMessage(JSON.stringify(result));    
				return false;    
			};    	
		}    	
	}    
}; getReportForm(document.body);";
    }
}
